/*
 * Holds an RSA key pair that signs byte arrays and checks signatures with SHA-256. It exports the
 * key as CSP blobs, which the byte-array constructor can load back in.
 */
using System.Security.Cryptography;

namespace Galdezo.Server.BLL
{
    internal sealed class SigningKey
    {
        /// <summary>
        /// Includes the private parameters, so on a key loaded from a public-only blob this throws.
        /// </summary>
        internal byte[] PrivateKey => _cryptoServiceProvider.ExportCspBlob(true);
        internal byte[] PublicKey => _cryptoServiceProvider.ExportCspBlob(false);

        private readonly RSACryptoServiceProvider _cryptoServiceProvider = new RSACryptoServiceProvider(2048);

        internal SigningKey()
        {

        }

        internal SigningKey(byte[] key)
        {
            _cryptoServiceProvider.ImportCspBlob(key);
        }

        internal RSACryptoServiceProvider Provider()
        {
            return _cryptoServiceProvider;
        }

        internal byte[] Sign(byte[] value)
        {
            return _cryptoServiceProvider.SignData(value, new SHA256CryptoServiceProvider());
        }

        internal bool Verify(byte[] value, byte[] hash)
        {
            return _cryptoServiceProvider.VerifyData(value, new SHA256CryptoServiceProvider(), hash);
        }
    }
}
