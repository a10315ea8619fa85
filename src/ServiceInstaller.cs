using System.Diagnostics;
using System.ServiceProcess;
using Quavimex.Agent.Broker;

namespace Quavimex.Agent;

/// <summary>
/// Instala o agent como Serviço do Windows (SCM) via sc.exe, apontando pro executável atual.
/// </summary>
public static class ServiceInstaller
{
    private const string DefaultBroker = "https://api.broker.example";

    /// <summary>
    /// Instala (ou reinstala) o serviço Quavimex Agent apontando pro executável atual e o
    /// sobe já na inicialização. Idempotente: se já existir, para e remove antes de recriar.
    /// Falha de configuração vai pra stderr e sai com exit 1 sem instalar meio-feito.
    /// </summary>
    public static int Install(string? key, string? broker, string? preferInterface)
    {
        var cfg = AgentConfig.Load();
        // A blank key keeps the saved one. A blank broker resets to DefaultBroker rather than
        // keeping the saved URL. A blank interface clears the preference.
        cfg.ApiKey = string.IsNullOrWhiteSpace(key) ? cfg.ApiKey : key;
        cfg.BrokerUrl = string.IsNullOrWhiteSpace(broker) ? DefaultBroker : broker;
        cfg.PreferInterface = string.IsNullOrWhiteSpace(preferInterface) ? null : preferInterface;

        if (!cfg.IsConfigured)
        {
            Console.Error.WriteLine("faltou a chave da máquina (--key). É a devolvida no cadastro.");
            return 1;
        }

        // Save runs before GrantUsersWrite so the second icacls call finds the config file to lock
        // down.
        cfg.Save();
        GrantUsersWrite(AgentConfig.DataDir);

        // Instala em estado DISPONÍVEL por padrão, senão o opt-in nasce bloqueado e ninguém
        // consegue jogar sem um segundo passo manual.
        AgentLoop.SetAvailable(true);

        string exe = Environment.ProcessPath
            ?? throw new InvalidOperationException("não consegui descobrir o caminho do executável");

        if (ServiceExists())
        {
            Sc("stop " + ServiceHost.ServiceName, ignoreFailure: true);
            Sc("delete " + ServiceHost.ServiceName, ignoreFailure: true);
            // o serviço antigo ainda termina sozinho depois do delete; `sc create` por cima
            // da entrada em DeleteRequestPending falha e deixa o serviço de vez sem binário.
            Thread.Sleep(1000);
        }

        // The escaped inner quotes keep a path with spaces as one token inside binPath, followed
        // by the svc argument. sc.exe requires the space after each "=".
        Sc($"create {ServiceHost.ServiceName} binPath= \"\\\"{exe}\\\" svc\" start= auto " +
           $"DisplayName= \"Quavimex Agent\"");
        // Description and recovery actions are optional. Only create and start abort the install
        // on failure.
        Sc($"description {ServiceHost.ServiceName} \"Compartilha esta máquina para jogos na rede Quavimex.\"",
           ignoreFailure: true);
        // The first three failures each restart after 5000 ms, and the failure count resets after
        // 60 s.
        Sc("failure " + ServiceHost.ServiceName + " reset= 60 actions= restart/5000/restart/5000/restart/5000",
           ignoreFailure: true);
        // If this fails, the exception leaves Install after the config is saved and the service is
        // created.
        Sc("start " + ServiceHost.ServiceName);

        Console.WriteLine("Serviço Quavimex Agent instalado e iniciado.");
        Console.WriteLine("A máquina já está disponível para jogos.");
        return 0;
    }

    /// <summary>
    /// Marca a máquina como indisponível e remove o serviço. Sem ele instalado, sai com 0 do mesmo jeito.
    /// </summary>
    public static int Uninstall()
    {
        AgentLoop.SetAvailable(false);
        Sc("stop " + ServiceHost.ServiceName, ignoreFailure: true);
        Sc("delete " + ServiceHost.ServiceName, ignoreFailure: true);
        Console.WriteLine("Serviço Quavimex Agent removido.");
        return 0;
    }

    /// <summary>
    /// icacls /grant *S-1-5-32-545:(OI)(CI)M /T — libera escrita pro grupo Users na pasta, menos no
    /// agent.json (chave e broker), que fica só com SYSTEM e Administrators.
    /// Falha vai pra stderr mas não interrompe a instalação.
    /// </summary>
    private static void GrantUsersWrite(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var psi = new ProcessStartInfo("icacls.exe", $"\"{dir}\" /grant \"*S-1-5-32-545:(OI)(CI)M\" /T")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            using var p = Process.Start(psi);
            // Each icacls call gets up to 10 s, and the install continues whatever it returns.
            p?.WaitForExit(10000);
            // This runs after the folder-wide /T grant, which also reached this file.
            // /inheritance:r and /remove:g take Users off it again.
            psi.Arguments = $"\"{AgentConfig.FilePath}\" /inheritance:r /remove:g *S-1-5-32-545 " +
                            "/grant:r *S-1-5-18:F *S-1-5-32-544:F";
            using var q = Process.Start(psi);
            q?.WaitForExit(10000);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"aviso: não consegui liberar escrita em {dir}: {e.Message}");
        }
    }

    private static bool ServiceExists()
    {
        try
        {
            using var sc = new ServiceController(ServiceHost.ServiceName);
            _ = sc.Status; // lança se o nome não existir no SCM
            return true;
        }
        catch (InvalidOperationException)
        {
            // Only a missing name maps to false. Other exceptions propagate to Install.
            return false;
        }
    }

    private static void Sc(string args, bool ignoreFailure = false)
    {
        var psi = new ProcessStartInfo("sc.exe", args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        using var pr = Process.Start(psi) ?? throw new InvalidOperationException("não consegui iniciar sc.exe");
        string stdout = pr.StandardOutput.ReadToEnd();
        string stderr = pr.StandardError.ReadToEnd();
        pr.WaitForExit();
        if (pr.ExitCode != 0 && !ignoreFailure)
            throw new InvalidOperationException($"sc {args.Split(' ')[0]} falhou ({pr.ExitCode}): {stderr.Trim()} {stdout.Trim()}");
    }
}
