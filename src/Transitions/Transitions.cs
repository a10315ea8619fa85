using Quavimex.Agent.Interop;

namespace Quavimex.Agent.Transitions;

/// <summary>
/// Maps an atomic transition name to an ISessionTransition implementation.
/// </summary>
public static class Transition
{
    /// <summary>
    /// Case-insensitive, so "Reboot" works. An unknown name throws before Prepare changes any
    /// state.
    /// </summary>
    public static ISessionTransition Resolve(string name) => name.ToLowerInvariant() switch
    {
        "logoff"     => new LogoffTransition(disconnectOnly: false),
        "disconnect" => new LogoffTransition(disconnectOnly: true),
        "reboot"     => new RebootTransition(),
        _ => throw new ArgumentException($"transição desconhecida: {name} (use logoff|disconnect|reboot)"),
    };
}

/// <summary>Arms autologon for the renter, then logs off (or disconnects) the current session.</summary>
public sealed class LogoffTransition : ISessionTransition
{
    private readonly bool _disconnectOnly;

    public LogoffTransition(bool disconnectOnly) => _disconnectOnly = disconnectOnly;

    public string Name => _disconnectOnly ? "disconnect" : "logoff";

    public void ToRenter(EphemeralAccount account)
    {
        // Armed before ending the session, since Winlogon reads these values at the next logon.
        Winlogon.Arm(account.UserName, account.Password);
        if (_disconnectOnly)
            SessionOps.Disconnect();
        else
            SessionOps.Logoff();
    }

    /// <summary>
    /// Always logs off, even for the disconnect variant.
    /// </summary>
    public void ToOwner() => SessionOps.Logoff();
}

/// <summary>Arms a one-shot autologon for the renter and reboots.</summary>
public sealed class RebootTransition : ISessionTransition
{
    public string Name => "reboot";

    public void ToRenter(EphemeralAccount account)
    {
        // Only this path passes a count of 1. The logoff path uses Arm's default.
        Winlogon.Arm(account.UserName, account.Password, autoLogonCount: 1);
        SessionOps.Reboot();
    }

    public void ToOwner() => SessionOps.Reboot();
}
