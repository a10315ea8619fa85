using Microsoft.Win32;

namespace Quavimex.Agent.Interop;

/// <summary>
/// Winlogon autologon values (HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon); the
/// password goes to the LSA secret, never to a plaintext DefaultPassword value.
/// </summary>
public static class Winlogon
{
    private const string KeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";

    /// <summary>The string value, or null.</summary>
    public static string? Get(string name) =>
        Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + KeyPath, name, null) as string;

    /// <summary>Arms autologon for the user (AutoLogonCount only when given).</summary>
    public static void Arm(string user, string password, int? autoLogonCount = null)
    {
        using var key = OpenWritable();
        key.SetValue("AutoAdminLogon", "1");
        key.SetValue("DefaultUserName", user);
        key.SetValue("DefaultDomainName", Environment.MachineName);
        if (autoLogonCount is int count)
            key.SetValue("AutoLogonCount", count, RegistryValueKind.DWord);
        else
            key.DeleteValue("AutoLogonCount", throwOnMissingValue: false);
        key.DeleteValue("DefaultPassword", throwOnMissingValue: false);
        Lsa.StoreDefaultPassword(password);
        Log.Info($"autologon armado para {user}");
    }

    /// <summary>Clears the secret and puts the owner's DefaultUserName and AutoAdminLogon back.</summary>
    public static void Disarm(string? ownerUser, string? ownerAutoAdminLogon)
    {
        Lsa.ClearDefaultPassword();
        using var key = OpenWritable();
        if (ownerUser is null)
            key.DeleteValue("DefaultUserName", throwOnMissingValue: false);
        else
            key.SetValue("DefaultUserName", ownerUser);
        key.SetValue("AutoAdminLogon", ownerAutoAdminLogon ?? "0");
        key.DeleteValue("AutoLogonCount", throwOnMissingValue: false);
        Log.Info("autologon desarmado");
    }

    private static RegistryKey OpenWritable() =>
        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(KeyPath, writable: true)
        ?? throw new InvalidOperationException($"HKLM\\{KeyPath} não encontrada");
}
