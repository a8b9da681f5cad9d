using System;
using System.Runtime.InteropServices;

using Galdezo.Agent.Shared.Credentials;
using CredentialRecord = Galdezo.Agent.Shared.Credentials.Credential;

namespace Galdezo.Deploy.Process
{
    /// <summary>
    /// The Windows credential store (advapi32 CredRead/CredWrite).
    /// </summary>
    public static class CredentialStore
    {
        public static bool TryGetWithType(string target, CredentialType type, out CredentialRecord credential)
        {
            credential = null;
            if (!CredRead(target, (uint)type, 0, out var pointer))
                return false;

            try
            {
                var native = Marshal.PtrToStructure<NativeCredential>(pointer);
                byte[] secret = null;
                if (native.CredentialBlob != IntPtr.Zero)
                {
                    secret = new byte[native.CredentialBlobSize];
                    Marshal.Copy(native.CredentialBlob, secret, 0, secret.Length);
                }

                credential = new CredentialRecord(native.TargetName, type)
                {
                    Persistance = (CredentialPersistence)native.Persist,
                    TargetAlias = native.TargetAlias,
                    UserName = native.UserName,
                    Secret = secret,
                    LastModified = DateTime.FromFileTimeUtc((long)native.LastWritten.dwHighDateTime << 32 | native.LastWritten.dwLowDateTime & 0xFFFFFFFFL),
                    Comment = native.Comment
                };
                return true;
            }
            finally
            {
                CredFree(pointer);
            }
        }

        public static void Write(CredentialRecord credential)
        {
            var secret = credential.Secret ?? new byte[0];
            var blob = Marshal.AllocHGlobal(Math.Max(secret.Length, 1));
            try
            {
                Marshal.Copy(secret, 0, blob, secret.Length);
                var native = new NativeCredential
                {
                    Type = (uint)credential.Type,
                    TargetName = credential.Target,
                    Comment = credential.Comment,
                    CredentialBlobSize = (uint)secret.Length,
                    CredentialBlob = blob,
                    Persist = (uint)credential.Persistance,
                    TargetAlias = credential.TargetAlias,
                    UserName = credential.UserName
                };

                if (!CredWrite(ref native, 0))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                Marshal.FreeHGlobal(blob);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeCredential
        {
            public uint Flags;
            public uint Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref NativeCredential credential, uint flags);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);
    }
}
