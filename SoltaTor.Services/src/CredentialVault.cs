using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace SoltaTor.Services
{
    /// <summary>
    /// Managed wrapper around the Windows Credential Manager (Advapi32 CredRead /
    /// CredWrite / CredDelete). Struct layout and P/Invoke signatures mirror
    /// SyraVo.Services.Security.CredentialVault byte-for-byte so credentials
    /// written by one side are readable by the other.
    ///
    /// Credentials written by this type automatically get the "BrasaVan:" prefix
    /// applied to the target name. Read/Delete apply the prefix as well, so callers
    /// only deal with the logical key name they passed in.
    /// </summary>
    public static class CredentialVault
    {
        /// <summary>
        /// The values are the Windows CRED_PERSIST constants and are cast directly into the
        /// struct's Persist field.
        /// </summary>
        public enum Persistence : uint
        {
            Session = 1,        // Reboot survival NOT guaranteed
            LocalMachine = 2,   // Survives reboot, stays on this PC (used by SyraVo)
            Enterprise = 3      // Roams across the domain if configured
        }

        public const string TargetPrefix = "BrasaVan:";

        /// <summary>
        /// LocalMachine persistence under a shared target name lets another process on this PC read
        /// the JWT after a reboot.
        /// </summary>
        public static bool SaveJwt(string email, string jwt)
        {
            // SyraVo keeps the JWT LocalMachine so it survives reboots — that is what keeps a
            // user signed in across Revit and SyraVo sessions, which is the whole point of
            // sharing one vault.
            return Write(JwtTarget, email, jwt, Persistence.LocalMachine, null);
        }

        public static StoredCredential ReadJwt() => Read(JwtTarget);

        public static bool ClearJwt() => Delete(JwtTarget);

        /// <summary>
        /// Every read, write and delete uses this type, so credentials of other types under the
        /// same name are never seen.
        /// </summary>
        private const uint CRED_TYPE_GENERIC = 1;
        private const string JwtTarget = "JwtToken";

        // ---------- P/Invoke ----------

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWriteW(ref CREDENTIAL credential, uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredReadW(string target, uint type, uint reservedFlag, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDeleteW(string target, uint type, uint reservedFlag);

        [DllImport("advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
        private static extern bool CredFree(IntPtr buffer);

        /// <summary>
        /// Field order and types must match the native CREDENTIAL layout exactly; any reordering
        /// breaks marshalling in both directions.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            public uint Flags;
            public uint Type;
            [MarshalAs(UnmanagedType.LPWStr)] public string TargetName;
            [MarshalAs(UnmanagedType.LPWStr)] public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            [MarshalAs(UnmanagedType.LPWStr)] public string TargetAlias;
            [MarshalAs(UnmanagedType.LPWStr)] public string UserName;
        }

        // ---------- Public API ----------

        /// <summary>
        /// Write (or overwrite) a credential. Empty <paramref name="secret"/> is allowed —
        /// it shows up as a credential with an empty blob, useful for marker entries.
        /// </summary>
        public static bool Write(string target, string username, string secret,
                                 Persistence persistence = Persistence.LocalMachine,
                                 string comment = null)
        {
            // A null or empty target fails without touching the vault.
            if (string.IsNullOrEmpty(target)) return false;
            if (secret == null) secret = string.Empty;

            // UTF-16 uses two bytes per character, so a 500-character token becomes a 1000-byte
            // blob. Windows caps generic credential blobs at 2560 bytes, so secrets over 1280
            // characters fail to write.
            byte[] blob = Encoding.Unicode.GetBytes(secret);
            var cred = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = TargetPrefix + target,
                UserName = username ?? string.Empty,
                CredentialBlob = Marshal.AllocCoTaskMem(blob.Length),
                CredentialBlobSize = (uint)blob.Length,
                Persist = (uint)persistence,
                Comment = comment,
            };

            try
            {
                // The blob goes into native memory because the struct carries a pointer, not an
                // array.
                Marshal.Copy(blob, 0, cred.CredentialBlob, blob.Length);
                bool ok = CredWriteW(ref cred, 0);
                if (!ok)
                {
                    int err = Marshal.GetLastWin32Error();
                    // A failure is traced and reported only through the return value; no exception
                    // is thrown.
                    Trace.WriteLine($"[CredentialVault] CredWriteW failed: {new Win32Exception(err).Message}");
                }
                return ok;
            }
            finally
            {
                // Freed whether or not the write succeeded. CredWriteW copies the data, so this
                // buffer is not needed after the call.
                if (cred.CredentialBlob != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(cred.CredentialBlob);
            }
        }

        /// <summary>Read a credential by target name. Returns null when not found.</summary>
        public static StoredCredential Read(string target)
        {
            if (string.IsNullOrEmpty(target)) return null;

            IntPtr ptr = IntPtr.Zero;
            try
            {
                // The prefix is added here, so callers pass only the bare key.
                if (!CredReadW(TargetPrefix + target, CRED_TYPE_GENERIC, 0, out ptr))
                    return null;

                // The struct is copied out of native memory before CredFree in the finally
                // releases it.
                var cred = (CREDENTIAL)Marshal.PtrToStructure(ptr, typeof(CREDENTIAL));
                string secret = string.Empty;
                // An empty blob yields an empty secret, never null.
                if (cred.CredentialBlob != IntPtr.Zero && cred.CredentialBlobSize > 0)
                {
                    byte[] blob = new byte[cred.CredentialBlobSize];
                    Marshal.Copy(cred.CredentialBlob, blob, 0, (int)cred.CredentialBlobSize);
                    secret = Encoding.Unicode.GetString(blob);
                }

                // Target here includes the prefix, unlike the name the caller passed in.
                return new StoredCredential
                {
                    Target = cred.TargetName,
                    Username = cred.UserName,
                    Secret = secret,
                    Comment = cred.Comment,
                };
            }
            catch
            {
                // Any marshalling failure looks the same to the caller as not found.
                return null;
            }
            finally
            {
                if (ptr != IntPtr.Zero) CredFree(ptr);
            }
        }

        /// <summary>Delete a credential by target name. Returns true on success or if it never existed.</summary>
        public static bool Delete(string target)
        {
            // An empty target counts as nothing to delete.
            if (string.IsNullOrEmpty(target)) return true;

            bool ok = CredDeleteW(TargetPrefix + target, CRED_TYPE_GENERIC, 0);
            if (!ok)
            {
                int err = Marshal.GetLastWin32Error();
                // ERROR_NOT_FOUND is fine — there was nothing to delete.
                if (err == 1168) return true;
                Trace.WriteLine($"[CredentialVault] CredDeleteW failed: {new Win32Exception(err).Message}");
            }
            // False only for errors other than not found.
            return ok;
        }
    }

    /// <summary>
    /// Credential returned from <see cref="CredentialVault.Read"/>.
    /// </summary>
    public sealed class StoredCredential
    {
        /// <summary>
        /// Target holds the full prefixed name as read back from the vault.
        /// </summary>
        public string Target { get; set; }
        public string Username { get; set; }
        public string Secret { get; set; }
        public string Comment { get; set; }
    }
}
