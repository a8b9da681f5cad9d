using System.Security.Cryptography.X509Certificates;

namespace Galdezo.Agent.BLL;

/// <summary>The kind of key of a certificate.</summary>
internal enum X509Certificate2KeyType
{
    Unknown,
    RSA,
    DSA,
    ECDsa
}

internal static class X509Certificate2Extensions
{
    /// <summary>The kind of the certificate's public key, from its algorithm OID.</summary>
    internal static X509Certificate2KeyType GetKeyType(this X509Certificate2 certificate) => certificate.PublicKey.Oid.Value switch
    {
        "1.2.840.113549.1.1.1" => X509Certificate2KeyType.RSA,
        "1.2.840.10040.4.1" => X509Certificate2KeyType.DSA,
        "1.2.840.10045.2.1" => X509Certificate2KeyType.ECDsa,
        _ => X509Certificate2KeyType.Unknown
    };
}
