using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Quavimex.Agent.Interop;

/// <summary>
/// Acts on the active console session (wtsapi32) or reboots the machine.
/// </summary>
public static class SessionOps
{
    private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

    /// <summary>Logs off the active console session.</summary>
    public static void Logoff()
    {
        if (!WTSLogoffSession(WTS_CURRENT_SERVER_HANDLE, WTSGetActiveConsoleSessionId(), bWait: false))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "WTSLogoffSession falhou");
    }

    /// <summary>Disconnects the active console session, leaving it running.</summary>
    public static void Disconnect()
    {
        if (!WTSDisconnectSession(WTS_CURRENT_SERVER_HANDLE, WTSGetActiveConsoleSessionId(), bWait: false))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "WTSDisconnectSession falhou");
    }

    /// <summary>shutdown.exe /r /f /t 0.</summary>
    public static void Reboot()
    {
        using var p = Process.Start(new ProcessStartInfo("shutdown.exe", "/r /f /t 0") { UseShellExecute = false })
            ?? throw new InvalidOperationException("não consegui iniciar shutdown.exe");
    }

    // ---- interop ----

    [DllImport("kernel32.dll", PreserveSig = true)]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSLogoffSession(IntPtr hServer, uint sessionId, bool bWait);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSDisconnectSession(IntPtr hServer, uint sessionId, bool bWait);
}
