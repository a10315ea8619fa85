using Quavimex.Agent.Broker;

namespace Quavimex.Agent;

/// <summary>
/// Logon guard: while the machine is lent, a logon by anyone but the renter leaves a signal in the
/// data folder, and the watchdog hands the machine back to the owner.
/// </summary>
public static class Guard
{
    private static readonly string SignalFile = Path.Combine(AgentConfig.DataDir, "guard.signal");

    /// <summary>Runs at each interactive logon, as the user who just logged on.</summary>
    public static void CheckLogon()
    {
        var state = AgentState.Load();
        var user = Environment.UserName;
        if (state.State == MachineState.Owner || user == state.EphemeralUser)
            return;

        File.WriteAllText(SignalFile, $"logon de {user} com a máquina em '{state.State}'");
        Log.Warn($"guard: logon de {user} fora do locatário; sinal deixado para o watchdog");
    }

    /// <summary>The pending signal's text, deleted as it is read, or null.</summary>
    public static string? ConsumeSignal()
    {
        if (!File.Exists(SignalFile))
            return null;
        var text = File.ReadAllText(SignalFile);
        File.Delete(SignalFile);
        return text;
    }

    public static void ClearSignals() => File.Delete(SignalFile);
}
