/*
 * Provides the server's protection helpers: DPAPI wrappers, a keyed HMAC factory, a random string
 * generator, and AES-CBC routines that bind ciphertext to a zone and optionally to an entity. The
 * static constructor sets four static fields that the other methods read. Zone encryption writes a
 * four-character prefix that tells DecryptBytes which IV to use and whether twelve random bytes
 * follow. IsEncrypted recognises the same prefixes. The entity-password Encrypt and Decrypt pair
 * derive their own key and IV with PBKDF2, so each side only reads the other's output.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Galdezo.Common;
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Template;

using Galdezo.Logger;

using Galdezo.Json;
using Galdezo.Json.Rpc;

using Galdezo.Reporting;
using Galdezo.AzureStorage;

using Galdezo.Jwt;

namespace Galdezo.Server.BLL
{
    public static class Encryption
    {
        /// <summary>
        /// GenerateNoise uses this as the alphabet for random strings.
        /// </summary>
        private static readonly string characterPool;
        /// <summary>
        /// This is the DPAPI optional entropy and the mask for enhanced zone keys; changing it
        /// makes earlier output of both unreadable.
        /// </summary>
        private static readonly byte[] preSharedKey;
        /// <summary>
        /// This is the PBKDF2 salt for the HMAC key and one of the masks for entity-password keys.
        /// </summary>
        private static readonly byte[] salt;

        private static readonly string machinePassword;

        static Encryption()
        {
            
            string pool;
            byte[] key;
            byte[] entropy;
            
            
            pool    = "CHARACTER_POOL_PLACEHOLDER";
            key     = Encoding.ASCII.GetBytes("PRE_SHARED_KEY_PLACEHOLDER");
            entropy = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
            
            string machine = "MACHINE_PASSWORD_PLACEHOLDER";

            characterPool = pool;
            preSharedKey = key;
            salt = entropy;

            machinePassword = machine;
        }

        /// <summary>
        /// Each call returns a new instance that the caller disposes. The key is 8 bytes from
        /// PBKDF2 over fixed inputs, so HMACs computed by separate calls agree.
        /// </summary>
        internal static HMAC HMAC()
        {
            return new HMACSHA256(new Rfc2898DeriveBytes(machinePassword, salt).GetBytes(8));
        }

        /// <summary>
        /// A length of zero or less gives an empty string.
        /// </summary>
        internal static string GenerateNoise(int passwordLength)
        {
            StringBuilder passwordTemplates = new StringBuilder();

            using (RandomNumberGenerator rand = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[4];

                for (int i = 0; i < passwordLength; i++)
                {
                    rand.GetBytes(buffer);
                    // Masking the sign bit keeps the index non-negative. For example, bytes
                    // reading as -5 become 2147483643, which with a 62-character pool selects
                    // index 59.
                    int value = BitConverter.ToInt32(buffer, 0) & int.MaxValue;
                    passwordTemplates = passwordTemplates.Append(characterPool[value % characterPool.Length]);
                }
            }

            return passwordTemplates.ToString();
        }

        internal static string Encrypt(string plain, bool currentUser = false)
        {
            // The text is UTF-8 encoded before protection, and the result is Base64 so it can be
            // stored as text.
            return Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(plain), currentUser));
        }

        internal static byte[] Encrypt(byte[] bytes, bool currentUser = false)
        {
            // Unprotect succeeds only with the same entropy and the same scope, on the same
            // machine, or for the same user when currentUser is true.
            return ProtectedData.Protect(bytes, preSharedKey, currentUser ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine);
        }

        internal static string Decrypt(string encrypted, bool currentUser = false)
        {
            return Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(encrypted), currentUser));
        }

        internal static byte[] Decrypt(byte[] encrypted, bool currentUser = false)
        {
            return ProtectedData.Unprotect(encrypted, preSharedKey, currentUser ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine);
        }

        /// <summary>
        /// This is the entity-password form; only Decrypt(zoneId, entityId, password) reads it
        /// back.
        /// </summary>
        public static string Encrypt(Guid zoneId, Guid entityId, string password)
        {
            if (password == null)
                return null;

            byte[] bytes = Encoding.UTF8.GetBytes(password);

            // This will always give us 32 bytes, AES requires a 16/24/32 byte key.
            var deriveBytes = new Rfc2898DeriveBytes(zoneId.ToString() + "--encryption-key", entityId.ToByteArray());
            byte[] iv = deriveBytes.GetBytes(32);

            // Twelve fresh random bytes per call make the same password encrypt differently each
            // time.
            byte[] entropy2 = new byte[12];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create())
                r.GetBytes(entropy2);

            byte[] entropy = new byte[iv.Length];
            for (int i = 0; i < iv.Length; i++)
            {
                // Both masks cycle: byte 13 of the key uses salt[13 % salt.Length] and
                // entropy2[1].
                entropy[i] = (byte)(salt[i % salt.Length] ^ iv[i] ^ entropy2[i % entropy2.Length]);
            }

            iv = entropy;

            using (AesManaged aes = new AesManaged
            {
                Padding = PaddingMode.PKCS7,
                BlockSize = 128,
                Key = iv,
                IV = new Rfc2898DeriveBytes(entityId.ToString() + "--encryption-iv", zoneId.ToByteArray()).GetBytes(16),
                Mode = CipherMode.CBC,
            })
            {
                byte[] encrypted;

                using (var encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
                    encrypted = encryptor.TransformFinalBlock(bytes, 0, bytes.Length);

                // The ciphertext is XORed with the same twelve bytes after AES; Decrypt undoes
                // this before decrypting.
                for (int i = 0; i < encrypted.Length; i++)
                    encrypted[i] ^= entropy2[i % entropy2.Length];

                // Twelve bytes encode to exactly 16 Base64 characters without padding, so the
                // ciphertext starts at character 20. For example, a 5-byte password pads to one
                // 16-byte block, giving a 44-character result.
                return "//L/" + Convert.ToBase64String(entropy2) + Convert.ToBase64String(encrypted);
            }
        }

        /// <summary>
        /// Only the prefix is checked, not whether the rest decodes. A string of four or fewer
        /// characters, including a bare prefix, is not counted.
        /// </summary>
        public static bool IsEncrypted(string data)
        {
            if (data == null)
                return false;

            if (data.Length <= 4)
                return false;

            string magic = data.Substring(0, 4);
            if ((magic == "//l/") || (magic == "//L/") || (magic == "//E/"))
                return true;

            if (magic == "//S/")
                return true;

            return false;
        }

        public static string Encrypt(Guid zoneId, byte[] bytes, Guid? id = null, bool enhanced = false)
        {
            if (bytes == null)
                return null;

            // Build a new unique key based on the entity id AND the zone ID
            // This will always give us 32 bytes, AES requires a 16/24/32 byte key for 128/192/256 bit encryption
            byte[] iv = (id != null ? id.Value : zoneId).ToString("N").ToByteArray();
            // Tying the key to Database.System.ID means output from one system's database cannot
            // be decrypted with another's.
            byte[] key = (zoneId.ToString("N") + Database.System.ID.ToString("N")).ToByteArray();

            // Entropy is used to vary the encrypted result according to external factors
            byte[] entropy = null;

            // Custom+Enhanced encryption adds entropy to the encryption process and a custom encryption padding.
            if (enhanced)
            {
                // Build 12bytes of entropy
                entropy = new byte[12];
                using (RandomNumberGenerator r = RandomNumberGenerator.Create())
                    r.GetBytes(entropy);

                // Expand entropy for the key data, this ensures that a single entropy value can be used for a multi-block encrypted result
                byte[] xiv = new byte[key.Length];
                // The 12 random bytes and the key cycle over the key's length, so one entropy
                // value covers every cipher block.
                for (int i = 0; i < key.Length; i++)
                {
                    xiv[i] = (byte)(preSharedKey[i % preSharedKey.Length] ^ key[i] ^ entropy[i % entropy.Length]);
                }

                key = xiv;
            }

            using (AesManaged aes = new AesManaged
            {
                BlockSize = 128,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7,
                Key = key,
                IV = iv,
            })
            {
                try
                {
                    byte[] encrypted = null;

                    try {
                        // Encrypt the incomming bytes
                        using (var encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
                            encrypted = encryptor.TransformFinalBlock(bytes, 0, bytes.Length);

                        // If enhanced encryption is enabled we need to run another transformation on the encrypted bytes
                        if (enhanced)
                        {
                            for (int i = 0; i < encrypted.Length; i++)
                                encrypted[i] ^= entropy[i % entropy.Length];

                            // The prefix records whether an id chose the IV (//E/ with one, //S/
                            // without), which DecryptBytes needs to rebuild it.
                            return (id != null ? "//E/" : "//S/") + Convert.ToBase64String(entropy) + Convert.ToBase64String(encrypted);
                        }

                        // Without entropy, //L/ marks an id-based IV and //l/ a zone-based one.
                        return (id != null ? "//L/" : "//l/") + Convert.ToBase64String(encrypted);
                    }

                    catch
                    {
                        return bytes.ToString();
                    }
                }

                finally
                {
                    if (aes != null)
                        aes.Dispose();
                }
            }
        }

        public static string Encrypt(Guid zoneId, string data, Guid? id = null, bool enhanced = false)
        {
            if (data == null)
                return null;

            // Null passes through as null; other text is UTF-8 encoded before the byte overload
            // runs.
            return Encrypt(zoneId, Encoding.UTF8.GetBytes(data), id, enhanced);
        }

        public static byte[] DecryptBytes(Guid zoneId, string data, Guid? id = null)
        {
            if (data == null)
                return null;

            byte[] iv = null;

            if (data.StartsWith("//L/") || data.StartsWith("//E/"))
            {
                // The caller must pass the same id used when encrypting; a null id falls back to
                // the zone id, matching Encrypt's choice.
                Guid itemKeyGuid = id != null ? id.Value : zoneId;
                iv = itemKeyGuid.ToString("N").ToByteArray();
            }
            else if (data.StartsWith("//l/") || data.StartsWith("//S/"))
            {
                iv = zoneId.ToString("N").ToByteArray();
            }
            else
                return Encoding.ASCII.GetBytes(data);

            byte[] key = (zoneId.ToString("N") + Database.System.ID.ToString("N")).ToByteArray();
            byte[] encrypted;

            if (data.StartsWith("//E/") || data.StartsWith("//S/"))
            {
                // Characters 4 to 19 are the 16 Base64 characters holding the 12 entropy bytes,
                // and the ciphertext follows from character 20.
                byte[] entropy = Convert.FromBase64String(data.Substring(4, 16));

                byte[] xiv = new byte[key.Length];
                for (int i = 0; i < key.Length; i++)
                {
                    xiv[i] = (byte)(preSharedKey[i % preSharedKey.Length] ^ key[i] ^ entropy[i % entropy.Length]);
                }

                key = xiv;
                encrypted = Convert.FromBase64String(data.Substring(20));

                // The entropy XOR is undone before AES because encryption applied it after AES.
                for (int i = 0; i < encrypted.Length; i++)
                    encrypted[i] ^= entropy[i % entropy.Length];
            }
            else
                encrypted = Convert.FromBase64String(data.Substring(4));
            

            using (AesManaged aes = new AesManaged
            {
                BlockSize = 128,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7,
                Key = key,
                IV = iv,
            })
            {
                try
                {
                    using (var decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                        return decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
                }

                catch
                {
                    // A failing transform, such as bad padding from a wrong key, yields null
                    // rather than an exception.
                    return null;
                }

                finally
                {
                    if (aes != null)
                        aes.Dispose();
                }
            }
        }

        public static string Decrypt(Guid zoneId, string data, Guid? id = null)
        {
            if (data == null)
                return null;

            byte[] decrypted = DecryptBytes(zoneId, data, id);
            if (decrypted == null)
                return null;

            // Unprefixed input comes back as its own text, since DecryptBytes passed its ASCII
            // bytes through.
            return Encoding.UTF8.GetString(decrypted);
        }

        /// <summary>
        /// This mirrors the entity-password Encrypt step by step. Unlike DecryptBytes, Base64 or
        /// padding errors are not caught and reach the caller.
        /// </summary>
        public static string Decrypt(Guid zoneId, Guid entityId, string password)
        {
            if (password == null)
                return null;
            
            if (!password.StartsWith("//")) /* Password not encrypted */
                return null;

            // This will always give us 32 bytes, AES requires a 16/24/32 byte key.
            var deriveBytes = new Rfc2898DeriveBytes(zoneId.ToString() + "--encryption-key", entityId.ToByteArray());
            byte[] iv = deriveBytes.GetBytes(32);

            // Extract the entropy to generate the key
            byte[] entropy = Convert.FromBase64String(password.Substring(4, 16));

            byte[] entropy2 = new byte[iv.Length];
            for (int i = 0; i < iv.Length; i++)
            {
                entropy2[i] = (byte)(salt[i % salt.Length] ^ iv[i] ^ entropy[i % entropy.Length]);
            }

            iv = entropy2;

            using (AesManaged aes = new AesManaged
            {
                Padding = PaddingMode.PKCS7,
                BlockSize = 128,
                Key = iv,
                IV = new Rfc2898DeriveBytes(entityId.ToString() + "--encryption-iv", zoneId.ToByteArray()).GetBytes(16),
                Mode = CipherMode.CBC,
            })
            {
                // The XOR is removed with the recovered bytes before AES decryption, reversing the
                // order used when encrypting.
                byte[] encrypted = Convert.FromBase64String(password.Substring(20));
                for (int i = 0; i < encrypted.Length; i++)
                    encrypted[i] ^= entropy[i % entropy.Length];

                using (var encryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                    return Encoding.UTF8.GetString(encryptor.TransformFinalBlock(encrypted, 0, encrypted.Length));
            }
        }
    }
}
