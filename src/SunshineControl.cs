/*
 * Keeps a streaming host running and sets its admin credentials once. ActiveServiceName probes the
 * known service names in order, and the other methods act on whichever name it finds.
 * EnsureRunning tries that service first, then checks for a running process, and only then
 * launches the first executable that exists. EnsureCredentials picks an executable, skips the work
 * if the host's state file already exists, stops the service, runs the one-shot --creds command
 * and then starts the service again. Both public methods log failures instead of throwing them.
 */
using System.ServiceProcess;

namespace Quavimex.Agent;

/// <summary>
/// Keeps the Sunshine streaming host running (Windows service first, executable as a fallback)
/// and seeds its admin credentials.
/// </summary>
public static class SunshineControl
{
    // Known service names, checked in order.
    private static readonly string[] ServiceNames = { "ApolloService", "SunshineService" };

    // Portable copy next to the agent is tried first, then the standard install locations.
    private static readonly string PortableExe =
        Path.Combine(AppContext.BaseDirectory, "sunshine", "sunshine.exe");

    /// <summary>
    /// The array order sets which installed copy is preferred.
    /// </summary>
    private static readonly string[] InstalledExes =
    {
        @"C:\Program Files\Apollo\sunshine.exe",
        @"C:\Program Files\Sunshine\sunshine.exe",
        @"C:\Program Files (x86)\Sunshine\sunshine.exe",
    };
    /// <summary>
    /// The portable copy comes first, so FirstOrDefault(File.Exists) prefers it over installed
    /// copies.
    /// </summary>
    private static readonly string[] ExeCandidates =
        new[] { PortableExe }.Concat(InstalledExes).ToArray();

    /// <summary>Returns the first known service name present on this machine, or null.</summary>
    private static string? ActiveServiceName()
    {
        foreach (var name in ServiceNames)
        {
            // For a name with no installed service, reading Status throws
            // InvalidOperationException, and the loop moves on to the next name.
            try { using var sc = new ServiceController(name); _ = sc.Status; return name; }
            catch (InvalidOperationException) { /* not installed under this name */ }
        }

        // A null result means no known service exists. Callers then fall back to the executable or
        // skip service steps.
        return null;
    }

    /// <summary>Make sure the host is running. Service first; fall back to the exe.</summary>
    public static void EnsureRunning()
    {
        // Any exception from the whole sequence is caught below and only logged.
        try
        {
            // False means there is no service, or it failed to start, so control falls through to
            // the process path.
            if (TryStartService())
                return;

            // Checking the process name first keeps a second copy from being launched.
            if (IsExeRunning())
                Log.Info("Sunshine já está em execução");
            else
                StartExe();
        }
        catch (Exception e)
        {
            Log.Error($"não consegui garantir o Sunshine: {e.Message}");
        }
    }

    // ---- service control ----

    private static bool TryStartService()
    {
        var name = ActiveServiceName();
        if (name is null)
            return false;

        try
        {
            using var sc = new ServiceController(name);
            if (sc.Status == ServiceControllerStatus.Running)
            {
                Log.Info($"{name} já rodando");
                return true;
            }

            Log.Info($"iniciando {name}...");
            sc.Start();
            // If the service is not Running after 20 seconds, this throws. The catch then returns
            // false, and EnsureRunning falls back to the executable.
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
            Log.Info($"{name} iniciado");
            return true;
        }
        catch (Exception e)
        {
            Log.Warn($"não consegui iniciar {name}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// This matches by process name, so any candidate path counts as running.
    /// </summary>
    private static bool IsExeRunning() =>
        System.Diagnostics.Process.GetProcessesByName("sunshine").Length > 0;

    private static void StartExe()
    {
        // This takes the first existing path in ExeCandidates order. Null means none of them
        // exist.
        var exe = ExeCandidates.FirstOrDefault(File.Exists);
        if (exe is null) { Log.Error("Sunshine não encontrado (nem serviço, nem executável)"); return; }

        var psi = new System.Diagnostics.ProcessStartInfo(exe)
        {
            UseShellExecute = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
        };
        // The process object is not kept, so the agent does not wait on it.
        System.Diagnostics.Process.Start(psi);
        Log.Info($"Sunshine iniciado: {exe}");
    }

    /// <summary>
    /// Seeds the host's web admin credentials so pairing can run headless. Runs the host
    /// executable's one-shot --creds command only while its state file is missing, with the
    /// service stopped, then starts the service again.
    /// </summary>
    public static void EnsureCredentials(string user, string pass)
    {
        // A missing user or password makes the whole method a no-op.
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
            return;

        try
        {
            var service   = ServiceExists();
            // With a service but no installed exe, the first branch yields null. The ?? then falls
            // back to any candidate, such as the portable copy.
            var host      = (service
                                ? InstalledExes.FirstOrDefault(File.Exists)
                                : (File.Exists(PortableExe) ? PortableExe : null)) ??
                            ExeCandidates.FirstOrDefault(File.Exists);
            if (host is null) { Log.Warn("Sunshine não encontrado; não dá pra setar as credenciais admin"); return; }

            var hostDir   = Path.GetDirectoryName(host)!;
            // When this file exists, the credentials are taken as already set, so --creds normally
            // runs only the first time.
            var stateFile = Path.Combine(hostDir, "config", "sunshine_state.json");
            if (File.Exists(stateFile)) { Log.Info("Sunshine já tem credenciais admin; mantendo"); return; }

            // The && means StopService runs only when a service exists. Restart is true only if
            // StopService returned true.
            var restart = service && StopService();
            // Each ArgumentList entry is passed as its own argument, so a password containing
            // spaces arrives as a single value.
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = host, UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = hostDir,
                ArgumentList = { "--creds", user, pass },
            });
            // This waits up to 15 seconds. Start can return null, hence the null-conditional.
            p?.WaitForExit(15000);
            Log.Info($"credenciais admin do Sunshine criadas (user {user})");
            // The service is restarted only when StopService reported success above.
            if (restart) StartService();
        }
        catch (Exception e)
        {
            Log.Warn($"não consegui setar as credenciais do Sunshine ({e.Message}); o pareamento pode falhar até rodar 'sunshine.exe --creds' na mão (precisa de admin)");
        }
    }

    private static bool ServiceExists() => ActiveServiceName() is not null;

    /// <summary>Stops the Sunshine service (used before --creds).</summary>
    private static bool StopService()
    {
        var name = ActiveServiceName();
        if (name is null) return false;
        try
        {
            using var sc = new ServiceController(name);
            // A service that is already stopped still returns true, so EnsureCredentials will
            // start it afterwards.
            if (sc.Status != ServiceControllerStatus.Stopped)
            {
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
            }
            return true;
        }
        catch (Exception e) { Log.Warn($"não consegui parar o {name} pra setar creds: {e.Message}"); return false; }
    }

    private static void StartService()
    {
        // The name is looked up again here rather than passed in from the caller.
        var name = ActiveServiceName();
        if (name is null) return;
        try
        {
            using var sc = new ServiceController(name);
            if (sc.Status != ServiceControllerStatus.Running)
            {
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
            }
        }
        catch (Exception e) { Log.Warn($"não consegui reiniciar o {name}: {e.Message}"); }
    }
}
