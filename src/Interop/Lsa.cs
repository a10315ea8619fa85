/*
 * Stores or deletes the Winlogon DefaultPassword LSA secret through advapi32. Each public method
 * opens a local policy handle and wraps the key name, plus the password when storing, in unmanaged
 * UTF-16 LSA_UNICODE_STRING buffers. It then calls LsaStorePrivateData, and Check turns a nonzero
 * NTSTATUS into a Win32Exception. Nested finally blocks free the buffers first and close the
 * policy handle last, so both are released even when the call fails.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Quavimex.Agent.Interop;

/// <summary>
/// LSA private-data write (advapi32) for the Winlogon DefaultPassword secret, which
/// Winlogon reads at logon; the agent owns its lifecycle.
/// </summary>
public static class Lsa
{
    /// <summary>
    /// Both the store and the clear path use this key, so clearing deletes exactly the item that
    /// storing wrote.
    /// </summary>
    private const string SecretName = "DefaultPassword";
    /// <summary>
    /// OpenPolicy ORs this with the next right to form the requested access mask.
    /// </summary>
    private const uint POLICY_CREATE_SECRET = 0x00000020;
    private const uint POLICY_GET_PRIVATE_INFORMATION = 0x00000004;

    /// <summary>Stores the DefaultPassword secret.</summary>
    public static void StoreDefaultPassword(string password)
    {
        // The handle is opened before any buffer exists, so the outer finally can close it even if
        // building a buffer throws.
        var policy = OpenPolicy();
        try
        {
            var key = new UnicodeString(SecretName);
            var data = new UnicodeString(password);
            try
            {
                // When Check throws on a nonzero status, control still passes through both finally
                // blocks before the exception leaves.
                var status = LsaStorePrivateData(policy, ref key.Value, ref data.Value);
                Check(status, nameof(LsaStorePrivateData));
            }
            finally
            {
                key.Dispose();
                data.Dispose(); // zeroes the buffer
            }
        }
        finally
        {
            LsaClose(policy);
        }
    }

    /// <summary>Removes the DefaultPassword secret (NULL data deletes the store item).</summary>
    public static void ClearDefaultPassword()
    {
        var policy = OpenPolicy();
        try
        {
            var key = new UnicodeString(SecretName);
            try
            {
                // A null data pointer cannot be passed through the ref-struct overload, so this
                // goes through the separate import that takes IntPtr.
                var status = LsaStorePrivateDataNull(policy, ref key.Value, IntPtr.Zero);
                Check(status, nameof(LsaStorePrivateData));
            }
            finally
            {
                key.Dispose();
            }
        }
        finally
        {
            LsaClose(policy);
        }
    }

    private static IntPtr OpenPolicy()
    {
        // Only Length is set, to the marshalled struct size; every other field keeps its default
        // of zero or null.
        var attrs = new LSA_OBJECT_ATTRIBUTES { Length = Marshal.SizeOf<LSA_OBJECT_ATTRIBUTES>() };
        // A zero system name targets the local machine.
        var status = LsaOpenPolicy(IntPtr.Zero, ref attrs, POLICY_CREATE_SECRET | POLICY_GET_PRIVATE_INFORMATION, out var handle);
        Check(status, nameof(LsaOpenPolicy));
        return handle;
    }

    /// <summary>
    /// Zero is success. Any other status is mapped to a Win32 error code, and the message shows the
    /// status as eight hex digits, so 0x22 prints as 0x00000022.
    /// </summary>
    private static void Check(uint ntStatus, string call)
    {
        if (ntStatus != 0)
            throw new Win32Exception(LsaNtStatusToWinError(ntStatus), $"{call} falhou (NTSTATUS 0x{ntStatus:X8})");
    }

    // ---- interop ----

    [DllImport("advapi32.dll", PreserveSig = true)]
    private static extern uint LsaOpenPolicy(IntPtr systemName, ref LSA_OBJECT_ATTRIBUTES objectAttributes, uint desiredAccess, out IntPtr policyHandle);

    [DllImport("advapi32.dll", PreserveSig = true)]
    private static extern uint LsaStorePrivateData(IntPtr policyHandle, ref LSA_UNICODE_STRING keyName, ref LSA_UNICODE_STRING privateData);

    /// <summary>
    /// EntryPoint binds this second signature to the same native export, so the data argument can
    /// be a null pointer.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "LsaStorePrivateData", PreserveSig = true)]
    private static extern uint LsaStorePrivateDataNull(IntPtr policyHandle, ref LSA_UNICODE_STRING keyName, IntPtr privateData);

    [DllImport("advapi32.dll", PreserveSig = true)]
    private static extern uint LsaClose(IntPtr objectHandle);

    [DllImport("advapi32.dll", PreserveSig = true)]
    private static extern int LsaNtStatusToWinError(uint status);

    /// <summary>
    /// With sequential layout the field order must match the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LSA_OBJECT_ATTRIBUTES
    {
        public int Length;
        public IntPtr RootDirectory;
        public IntPtr ObjectName;
        public uint Attributes;
        public IntPtr SecurityDescriptor;
        public IntPtr SecurityQualityOfService;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LSA_UNICODE_STRING
    {
        /// <summary>
        /// Both lengths count bytes, at two per UTF-16 character.
        /// </summary>
        public ushort Length;        // bytes, excluding terminator
        public ushort MaximumLength; // bytes, including terminator
        public IntPtr Buffer;
    }

    /// <summary>Allocates/frees an LSA_UNICODE_STRING over a .NET string (zeroed on free).</summary>
    private sealed class UnicodeString : IDisposable
    {
        /// <summary>
        /// This is a field rather than a property so that `ref key.Value` can pass it by reference.
        /// </summary>
        public LSA_UNICODE_STRING Value;

        /// <summary>
        /// For "DefaultPassword" (15 characters), Length is 30 and MaximumLength is 32, which
        /// counts the two-byte terminator that StringToHGlobalUni appends.
        /// </summary>
        public UnicodeString(string s)
        {
            Value = new LSA_UNICODE_STRING
            {
                Buffer = Marshal.StringToHGlobalUni(s),
                Length = (ushort)(s.Length * 2),
                MaximumLength = (ushort)(s.Length * 2 + 2),
            };
        }

        public void Dispose()
        {
            // Buffer is reset to zero after freeing, so a second Dispose returns here and does
            // nothing.
            if (Value.Buffer == IntPtr.Zero)
                return;
            // Wipe secret material before releasing.
            for (int i = 0; i < Value.Length; i++)
                Marshal.WriteByte(Value.Buffer, i, 0);
            Marshal.FreeHGlobal(Value.Buffer);
            Value.Buffer = IntPtr.Zero;
        }
    }
}
