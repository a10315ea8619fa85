using System.Diagnostics;
using Microsoft.Win32;

namespace Quavimex.Agent;

/// <summary>
/// Safety net so the owner is not locked out after a crash or forced reset:
/// 1) scheduled task at boot-as-SYSTEM running `quavimex-agent watch` (restores machine state);
/// 2) HKLM Run entry running `quavimex-agent guard` at each interactive logon.
/// </summary>
public static class Watchdog
{
    private const string TaskName = "Quavimex-Watchdog";
    private const string RunKey   = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "Quavimex-Guard";

    /// <summary>Creates the watchdog + guard (in-box schtasks/Run key, no new binaries).</summary>
    public static void Install()
    {
        var exe = Environment.ProcessPath
            ?? throw new InvalidOperationException("não consegui descobrir o caminho do executável");

        // SYSTEM at boot, replaces an existing task with the same name.
        Schtasks($"/Create /F /TN {TaskName} /SC ONSTART /RU SYSTEM /RL HIGHEST /TR \"\\\"{exe}\\\" watch\"");
        Log.Info($"scheduled task '{TaskName}' instalada");

        // Throws after the task is already created, leaving the task installed without the Run
        // entry.
        using var run = Registry.LocalMachine.OpenSubKey(RunKey, writable: true)
            ?? throw new InvalidOperationException($"HKLM\\{RunKey} não encontrada");
        run.SetValue(RunValue, $"\"{exe}\" guard", RegistryValueKind.String);
        Log.Info($"entrada de Run '{RunValue}' instalada");
    }

    /// <summary>Removes both hooks (best effort).</summary>
    public static void Uninstall()
    {
        // Failure is ignored so a missing task does not block removal of the Run value.
        Schtasks($"/Delete /F /TN {TaskName}", ignoreFailure: true);
        using var run = Registry.LocalMachine.OpenSubKey(RunKey, writable: true);
        run?.DeleteValue(RunValue, throwOnMissingValue: false);
        Log.Info("watchdog removido");
    }

    /// <summary>Runs until killed: restores the owner at startup if needed and on every resume signal.</summary>
    public static int Watch(TimeSpan pollInterval)
    {
        Log.Info("watchdog iniciado");
        var state = AgentState.Load();
        // Any non-Owner state at start (Preparing, Available or Reclaiming) forces a restore.
        if (state.State != MachineState.Owner)
        {
            Log.Warn($"boot com estado '{state.State}' — restaurando o dono por segurança");
            Session.Restore(force: true);
        }

        // Never exits normally. The int return is never reached.
        while (true)
        {
            var signal = Guard.ConsumeSignal();
            if (signal is not null)
            {
                Log.Warn($"sinal de retomada: {signal}");
                // Forced, so the restore runs even when the state is already Owner.
                Session.Restore(force: true);
            }
            Thread.Sleep(pollInterval);
        }
    }

    private static void Schtasks(string args, bool ignoreFailure = false)
    {
        var psi = new ProcessStartInfo("schtasks.exe", args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("não consegui iniciar schtasks.exe");
        var output = p.StandardOutput.ReadToEnd();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // A nonzero exit throws with both streams in the message unless ignoreFailure is set.
        if (p.ExitCode != 0 && !ignoreFailure)
            throw new InvalidOperationException($"schtasks falhou ({p.ExitCode}): {error.Trim()} {output.Trim()}");
    }
}
