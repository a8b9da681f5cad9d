/*
 * Holds one 2048-bit RSA key, either newly generated or imported from a CSP blob, and exports it
 * as a private or public CSP blob.
 */
using System.Security.Cryptography;

internal class RsaKeyHolder
{
    internal byte[] PrivateKeyBlob => this.rsa.ExportCspBlob(true);
    internal byte[] PublicKeyBlob => this.rsa.ExportCspBlob(false);
    private readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);

    internal RsaKeyHolder()
    {
    }

    internal RsaKeyHolder(byte[] blob)
    {
        // Importing replaces the key created with the field.
        rsa.ImportCspBlob(blob);
    }

    internal RSACryptoServiceProvider GetProvider()
    {
        return rsa;
    }
}
