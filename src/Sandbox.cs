using System.Diagnostics;
using Microsoft.Win32;

namespace Quavimex.Agent;

/// <summary>
/// Keeps the renter out of the other profiles: its SID is denied on every other profile folder
/// (Public and the Default profiles aside).
/// </summary>
public static class Sandbox
{
    private static readonly string[] Shared = { "Public", "Default", "Default User", "All Users" };

    /// <summary>icacls /deny on every other profile folder for the renter's SID.</summary>
    public static void Lock(string sid)
    {
        foreach (var dir in ProfileDirs())
            Icacls($"\"{dir}\" /deny *{sid}:(OI)(CI)F");
        Log.Info($"sandbox aplicada para {sid}");
    }

    /// <summary>Removes the deny entries that Lock added; nothing when sid is null.</summary>
    public static void Unlock(string? sid)
    {
        if (sid is null)
            return;
        foreach (var dir in ProfileDirs())
            Icacls($"\"{dir}\" /remove:d *{sid}");
        Log.Info($"sandbox removida para {sid}");
    }

    private static IEnumerable<string> ProfileDirs()
    {
        var root = Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList",
            "ProfilesDirectory", null) as string
            ?? throw new InvalidOperationException("pasta de perfis não encontrada no registro");
        return Directory.GetDirectories(root)
            .Where(d => !Shared.Contains(Path.GetFileName(d), StringComparer.OrdinalIgnoreCase));
    }

    private static void Icacls(string args)
    {
        var psi = new ProcessStartInfo("icacls.exe", args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("não consegui iniciar icacls.exe");
        var output = p.StandardOutput.ReadToEnd();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"icacls falhou ({p.ExitCode}): {error.Trim()} {output.Trim()}");
    }
}
