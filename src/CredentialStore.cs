/*
 * Keeps one UTF-8 secret per target name as a generic credential in Windows Credential Manager,
 * through direct advapi32 calls. Read gives null when the entry is missing or empty, Write creates
 * or replaces the entry and throws on failure, and Delete ignores whether anything was removed.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SleeveDiscoPrep;

/// <summary>A tiny wrapper over the Windows Credential Manager (advapi32 CredRead/CredWrite/CredDelete) for the API key,
/// with no SDK to install. Credential Manager is a per-user secret store the OS itself protects with the user's login key:
/// another user account on this PC can't read it, unlike a settings.json field.</summary>
internal static class CredentialStore
{
    /// <summary>
    /// Field order and types mirror the native CREDENTIALW layout, and Unicode marshalling turns
    /// the strings into wide-char pointers, so reordering or dropping a field corrupts every call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        /// <summary>
        /// Length of the blob in bytes, not characters.
        /// </summary>
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint reservedFlag, out IntPtr credentialPtr);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite([In] ref CREDENTIAL userCredential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
    private static extern void CredFree(IntPtr buffer);

    private const uint CRED_TYPE_GENERIC = 1;
    private const uint CRED_PERSIST_LOCAL_MACHINE = 2;

    public static string? Read(string target)
    {
        // A missing target makes CredRead return false, which is reported as null rather than as
        // an exception.
        if (!CredRead(target, CRED_TYPE_GENERIC, 0, out var ptr)) return null;
        try
        {
            var cred = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            // An empty blob also reads as null, so an empty secret saved by Write can't be told
            // apart from no entry at all.
            if (cred.CredentialBlob == IntPtr.Zero || cred.CredentialBlobSize == 0) return null;
            var bytes = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }
        finally
        {
            // The system allocated this buffer; it is freed on every path, including the early
            // null return above.
            CredFree(ptr);
        }
    }

    public static void Write(string target, string secret)
    {
        var bytes = Encoding.UTF8.GetBytes(secret);
        // Unmanaged copy of the bytes for the native struct, freed in finally whether CredWrite
        // succeeds or throws.
        var blob = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var cred = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = target,
                UserName = "api-token",
                CredentialBlob = blob,
                CredentialBlobSize = (uint)bytes.Length,
                Persist = CRED_PERSIST_LOCAL_MACHINE
            };
            if (!CredWrite(ref cred, 0))
                throw new InvalidOperationException("Could not save the API key in Windows Credential Manager.");
        }
        finally
        {
            Marshal.FreeHGlobal(blob);
        }
    }

    /// <summary>
    /// The result is dropped, so deleting a target that doesn't exist is silent.
    /// </summary>
    public static void Delete(string target) => CredDelete(target, CRED_TYPE_GENERIC, 0);
}
