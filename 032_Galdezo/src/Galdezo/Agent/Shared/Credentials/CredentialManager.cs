using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Galdezo.Agent.Shared.Credentials;

/// <summary>
/// The Windows credential store (advapi32 CredRead/CredWrite): reads, creates and saves credentials.
/// </summary>
[SupportedOSPlatform("windows")]
public static class CredentialManager
{
    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CredApi.NativeCredentialStruct credential, uint flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);

    public static bool TryGetCredential(string target, CredentialType type, out Credential? credential)
    {
        credential = null;
        if (!CredRead(target, (uint)type, 0, out IntPtr pointer))
            return false;
        try
        {
            var native = Marshal.PtrToStructure<CredApi.NativeCredentialStruct>(pointer);
            credential = WindowsCredential.FromNativeCredential(ref native);
            return credential != null;
        }
        finally
        {
            CredFree(pointer);
        }
    }

    public static Credential Create(string target, CredentialType type) => new WindowsCredential(target, type);

    public static void SetCredential(Credential credential)
    {
        var secret = credential.Secret ?? Array.Empty<byte>();
        IntPtr blob = Marshal.AllocHGlobal(Math.Max(secret.Length, 1));
        try
        {
            Marshal.Copy(secret, 0, blob, secret.Length);
            var native = new CredApi.NativeCredentialStruct
            {
                Type = (CredApi.CredentialKind)(uint)credential.Type,
                TargetName = credential.Target,
                Comment = credential.Comment!,
                CredentialBlobSize = (uint)secret.Length,
                CredentialBlob = blob,
                Persist = (uint)credential.Persistance,
                TargetAlias = credential.TargetAlias!,
                UserName = credential.UserName!
            };
            if (!CredWrite(ref native, 0))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            Marshal.FreeHGlobal(blob);
        }
    }
}
