using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Galdezo.Agent.Shared.Credentials;

[SupportedOSPlatform("windows")]
internal sealed class WindowsCredential(string target, CredentialType credentialType = CredentialType.Generic) : Credential(target, credentialType)
{
    /// <summary>
    /// Maps a native credential record onto the managed type. Returns null for any kind other than
    /// generic or domain password, so callers must skip null results when enumerating.
    /// </summary>
    internal static Credential FromNativeCredential(ref CredApi.NativeCredentialStruct lp)
    {
        var type = CredentialType.Generic;
        if (lp.Type == CredApi.CredentialKind.CRED_TYPE_GENERIC)
            type = CredentialType.Generic;
        else if (lp.Type == CredApi.CredentialKind.CRED_TYPE_DOMAIN_PASSWORD)
            type = CredentialType.DomainPassword;
        else
            return null;

        byte[] secret = null;
        // A null blob leaves Secret null rather than an empty array. The copy length comes from
        // CredentialBlobSize, so a zero size yields an empty array.
        if (lp.CredentialBlob != IntPtr.Zero)
        {
            secret = new byte[lp.CredentialBlobSize];
            Marshal.Copy(lp.CredentialBlob, secret, 0, secret.Length);
        }

        // FILETIME is two 32-bit halves. The low part is masked so it is treated as unsigned
        // before the high part is shifted in.
        return new WindowsCredential(lp.TargetName, type)
        {
            Persistance = (CredentialPersistence)lp.Persist,
            TargetAlias = lp.TargetAlias,
            UserName = lp.UserName,
            Secret = secret,
            LastModified = DateTime.FromFileTimeUtc((long)lp.LastWritten.dwHighDateTime << 32 | lp.LastWritten.dwLowDateTime & 0xFFFFFFFFL),
            Comment = lp.Comment
        };
    }
}
