using System;
using System.IO;
using System.Security.Cryptography;

namespace Galdezo.Jwt
{
    /// <summary>
    /// AES key wrap, https://tools.ietf.org/html/rfc3394 (the JWE "A128KW" algorithm).
    /// </summary>
    internal static class AesKeyWrap
    {
        private static readonly byte[] DefaultIV = { 0xA6, 0xA6, 0xA6, 0xA6, 0xA6, 0xA6, 0xA6, 0xA6 };

        internal static byte[] Wrap(byte[] keyEncryptionKey, byte[] key)
        {
            var n = key.Length / 8;
            var a = (byte[])DefaultIV.Clone();
            var r = (byte[])key.Clone();
            var block = new byte[16];
            using (var aes = Aes.Create())
            {
                aes.Key = keyEncryptionKey;
                for (var j = 0; j < 6; j++)
                {
                    for (var i = 0; i < n; i++)
                    {
                        Array.Copy(a, 0, block, 0, 8);
                        Array.Copy(r, i * 8, block, 8, 8);
                        var b = aes.EncryptEcb(block, PaddingMode.None);
                        Array.Copy(b, 0, a, 0, 8);
                        Xor(a, (ulong)(n * j + i + 1));
                        Array.Copy(b, 8, r, i * 8, 8);
                    }
                }
            }
            var result = new byte[8 + r.Length];
            Array.Copy(a, 0, result, 0, 8);
            Array.Copy(r, 0, result, 8, r.Length);
            return result;
        }

        /// <exception cref="InvalidDataException">The wrapped key does not check out.</exception>
        internal static byte[] Unwrap(byte[] keyEncryptionKey, byte[] wrappedKey)
        {
            if (wrappedKey == null || wrappedKey.Length < 24 || wrappedKey.Length % 8 != 0)
            {
                throw new InvalidDataException("Wrapped key length is invalid.");
            }
            var n = wrappedKey.Length / 8 - 1;
            var a = new byte[8];
            var r = new byte[n * 8];
            Array.Copy(wrappedKey, 0, a, 0, 8);
            Array.Copy(wrappedKey, 8, r, 0, r.Length);
            var block = new byte[16];
            using (var aes = Aes.Create())
            {
                aes.Key = keyEncryptionKey;
                for (var j = 5; j >= 0; j--)
                {
                    for (var i = n - 1; i >= 0; i--)
                    {
                        Xor(a, (ulong)(n * j + i + 1));
                        Array.Copy(a, 0, block, 0, 8);
                        Array.Copy(r, i * 8, block, 8, 8);
                        var b = aes.DecryptEcb(block, PaddingMode.None);
                        Array.Copy(b, 0, a, 0, 8);
                        Array.Copy(b, 8, r, i * 8, 8);
                    }
                }
            }
            if (!CryptographicOperations.FixedTimeEquals(a, DefaultIV))
            {
                throw new InvalidDataException("Integrity check failed.");
            }
            return r;
        }

        private static void Xor(byte[] a, ulong t)
        {
            for (var k = 7; k >= 0; k--, t >>= 8)
            {
                a[k] ^= (byte)t;
            }
        }
    }
}
