/*
 * Represents one JWE compact token and moves it between plain claims and its five encrypted parts.
 * A token built from a header and claims starts Unencrypted, and Encrypt serializes, optionally
 * deflates and AES-CBC-encrypts the claims, then MACs the header, IV and ciphertext. A token made
 * by Parse starts Encrypted, and Decrypt checks that MAC before decrypting and inflating back to
 * claims. Both directions split one content key into an HMAC part followed by an AES part, and get
 * that key directly, by AES key unwrap or by RSA. The state field lets each instance go one way,
 * once.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using Galdezo.Common;
using Galdezo.Json;

namespace Galdezo.Jwt
{
    //https://tools.ietf.org/html/rfc7516
    //http://jose.readthedocs.io/en/latest/

    public sealed class JsonWebEncryption : JsonWebToken
    {
        /// <summary>
        /// Either given by the caller or deserialized from the first token segment; it selects key
        /// mode, content encryption, key management and compression for both directions.
        /// </summary>
        private readonly JweHeader header;
        /// <summary>
        /// Gates the operations: the public constructor starts Unencrypted so only Encrypt may run,
        /// the parsing constructor starts Encrypted so only Decrypt may run, and each method moves
        /// the state on when it succeeds.
        /// </summary>
        private JweState state = JweState.Encrypted;
        private JwtClaimsSet claims = null;

        /// <summary>
        /// The five binary token parts in compact order; the first is the header bytes exactly as
        /// serialized, and they are also the additional authenticated data fed to the integrity
        /// check.
        /// </summary>
        byte[] additionalAuthenticationData, encryptedContentKey, initializationVector, cipherText, integrityCheckValue;

        public JweState State => state;
        public JweHeader Header => header;
        public override JsonWebTokenType Type => JsonWebTokenType.JWE;
        public override JwtClaimsSet Claims => claims;

        public JsonWebEncryption(JweHeader header, JwtClaimsSet claims)
        {
            state = JweState.Unencrypted;
            this.header = header;
            this.claims = claims;
        }

        /// <summary>
        /// Expects exactly five segments, as Parse checks. Empty key, IV or tag segments become
        /// null rather than empty arrays; this is how a Direct token's empty key segment is held.
        /// </summary>
        internal JsonWebEncryption(string[] jsonWebTokens)
        {
            state = JweState.Encrypted;
            additionalAuthenticationData = Base64Url.Decode(jsonWebTokens[0]);
            encryptedContentKey = jsonWebTokens[1].Length > 0 ? Base64Url.Decode(jsonWebTokens[1]) : null;
            initializationVector = jsonWebTokens[2].Length > 0 ? Base64Url.Decode(jsonWebTokens[2]) : null;
            cipherText = Base64Url.Decode(jsonWebTokens[3]);
            integrityCheckValue = jsonWebTokens[4].Length > 0 ? Base64Url.Decode(jsonWebTokens[4]) : null;
            // The header is read from the same bytes kept for authentication, so the MAC is later
            // checked over exactly what was received, not over a re-serialization.
            header = JweHeader.DeserializeHeader(additionalAuthenticationData);
        }

        /// <summary>
        /// Returns the combined content-key length in bytes, HMAC part plus AES part: 16+16, 24+24
        /// or 32+32, matching the splits in Decrypt and Encrypt; any other value gives -1.
        /// </summary>
        public static int GetKeySize(JweEncryption enc)
        {
            switch (enc)
            {
                case JweEncryption.A128CBC_HS256:
                    return 32;
                case JweEncryption.A192CBC_HS384:
                    return 48;
                case JweEncryption.A256CBC_HS512:
                    return 64;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Builds the MAC input from the first argument, the IV, the ciphertext, and then the first
        /// argument's length in bits as a 64-bit big-endian number. Both callers pass the
        /// serialized header as the first argument, and the hash must already be keyed.
        /// </summary>
        private static byte[] ComputeIntegrityCheckValue(KeyedHashAlgorithm hash, byte[] key, byte[] initializationVector, byte[] cipherText)
        {
            var temp = new byte[key.Length + initializationVector.Length + cipherText.Length + sizeof(ulong)];
            var index = 0;

            Array.Copy(key, 0, temp, index, key.Length);
            index = index + key.Length;

            Array.Copy(initializationVector, 0, temp, index, initializationVector.Length);
            index = index + initializationVector.Length;

            Array.Copy(cipherText, 0, temp, index, cipherText.Length);
            index = index + cipherText.Length;

            // BitConverter uses machine byte order; reversing gives big-endian on little-endian
            // machines. E.g. a 40-byte header is 320 bits, written as 00 00 00 00 00 00 01 40.
            var size = BitConverter.GetBytes((ulong)(key.Length * 8));
            Array.Reverse(size);
            Array.Copy(size, 0, temp, index, size.Length);

            var computedValue = hash.ComputeHash(temp);
            // Only the first half of the digest becomes the tag: 16 of 32 bytes for HMACSHA256, 24
            // of 48 for HMACSHA384, 32 of 64 for HMACSHA512.
            return computedValue.Segment(0, computedValue.Length / 2);
        }

        /// <summary>
        /// Decrypt from an x509v3 certificate containing an RSA private key.
        /// </summary>
        /// <param name="certificate"></param>
        /// <exception cref="InvalidOperationException"/>
        /// <exception cref="CryptographicException"/>
        /// <exception cref="InvalidDataException"/>
        public void Decrypt(X509Certificate2 certificate)
        {
            // Recovering the content key needs the private key, so a certificate without one
            // throws before any state is touched.
            var privateKey = certificate.GetRSAPrivateKey();
            if (privateKey != null)
            {
                Decrypt(privateKey, null);
            }
            else
            {
                throw new InvalidOperationException("Certificate does not posess private RSA key.");
            }
        }

        /// <summary>
        /// Decrypt using an RSA private key.
        /// </summary>
        /// <param name="rsa"></param>
        /// <exception cref="InvalidOperationException"/>
        /// <exception cref="CryptographicException"/>
        /// <exception cref="InvalidDataException"/>
        public void Decrypt(RSACryptoServiceProvider rsa)
        {
            Decrypt(rsa, null);
        }

        /// <summary>
        /// Decrypt using an HMAC key.
        /// </summary>
        /// <param name="key"></param>
        /// <exception cref="PlatformNotSupportedException"/>
        /// <exception cref="InvalidOperationException"/>
        /// <exception cref="CryptographicException"/>
        /// <exception cref="InvalidDataException"/>
        public void Decrypt(byte[] key)
        {
            Decrypt(null, key);
        }

        /// <summary>
        /// Decrypt using an asymmetric algorithm or a HMAC key.
        /// </summary>
        /// <param name="algo"></param>
        /// <param name="key"></param>
        /// <exception cref="InvalidOperationException"/>
        /// <exception cref="CryptographicException"/>
        /// <exception cref="InvalidDataException"/>
        private void Decrypt(AsymmetricAlgorithm algo, byte[] key)
        {
            // A parsed token can be decrypted once; an instance built from claims, or one already
            // decrypted, throws.
            if (state != JweState.Encrypted)
            {
                throw new InvalidOperationException();
            }

            int encryptionKeyBitSize;
            int integrityKeyBitSize;
            KeyedHashAlgorithm integrityAlgo;

            // Wraps the received ciphertext; this is the source the AES decryptor reads from
            // further down.
            using (var stream = new MemoryStream(cipherText))
            {
                if (this.header.KeyMode == JweKeyMode.CbcHmac)
                {
                    if (header.Encryption == JweEncryption.A128CBC_HS256)
                    {
                        // These sizes are byte counts, since the length check below compares their
                        // sum with key.Length; e.g. A128CBC_HS256 needs a 32-byte content key.
                        integrityKeyBitSize = 16;
                        encryptionKeyBitSize = 16;
                        integrityAlgo = new HMACSHA256();
                    }
                    else if (header.Encryption == JweEncryption.A192CBC_HS384)
                    {
                        integrityKeyBitSize = 24;
                        encryptionKeyBitSize = 24;
                        integrityAlgo = new HMACSHA384();
                    }
                    else if (header.Encryption == JweEncryption.A256CBC_HS512)
                    {
                        integrityKeyBitSize = 32;
                        encryptionKeyBitSize = 32;
                        integrityAlgo = new HMACSHA512();
                    }
                    else
                    {
                        throw new InvalidOperationException("Unknown encryption key bit size.");
                    }

                    // Direct uses the caller's byte key as the content key itself; A128KW unwraps
                    // the token's key segment with it; the RSA modes decrypt that segment with the
                    // private key and ignore the byte key.
                    if (header.Algorithm == JweAlgorithm.Direct)
                    {
                        if (key == null)
                        {
                            throw new InvalidOperationException();
                        }
                    }
                    else if (header.Algorithm == JweAlgorithm.A128KW)
                    {
                        key = AesKeyWrap.Unwrap(key ?? throw new InvalidOperationException(), encryptedContentKey);
                    }
                    else if (header.Algorithm == JweAlgorithm.RSA1_5 || header.Algorithm == JweAlgorithm.RSA_OAEP)
                    {
                        if (algo is RSA rsa)
                        {
                            // RSA_OAEP maps to OAEP with SHA-1 and RSA1_5 to PKCS#1 v1.5 padding;
                            // Encrypt uses the same mapping, so both sides agree.
                            var padding = header.Algorithm == JweAlgorithm.RSA_OAEP ? RSAEncryptionPadding.OaepSHA1 : RSAEncryptionPadding.Pkcs1;
                            key = rsa.Decrypt(encryptedContentKey, padding);
                        }
                        else
                        {
                            throw new InvalidOperationException();
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException();
                    }

                    // The integrity key length specifies how much of the candidate key array we need to grab for a check hash.
                    // The encryption key specifies the rest.
                    if (key.Length != (integrityKeyBitSize + encryptionKeyBitSize))
                    {
                        throw new InvalidDataException("Key length does not match bit-sizes expected.");
                    }

                    // AES-CBC with a 128-bit block needs a 16-byte IV, so any other length is
                    // refused before the MAC is computed.
                    if (initializationVector.Length != 16)
                    {
                        throw new InvalidDataException("Initialization vector must be 128bits.");
                    }

                    // Perform Integrity Check.
                    integrityAlgo.Key = key.Segment(0, integrityKeyBitSize);
                    // The HMAC is keyed with the first integrityKeyBitSize bytes of the content
                    // key just above, and it is disposed as soon as the tag has been compared.
                    using (integrityAlgo)
                    {
                        // The tag is checked before any decryption, so an altered header, IV or
                        // ciphertext is rejected with InvalidDataException and never reaches the
                        // AES decryptor.
                        if (!integrityCheckValue.FastEquals(ComputeIntegrityCheckValue(integrityAlgo, additionalAuthenticationData, initializationVector, cipherText)))
                        {
                            throw new InvalidDataException("Integrity check failed.");
                        }
                    }

                    // If all is well, then we can decrypt. 
                    var aesAlgo = new AesManaged
                    {
                        Key = key.Segment(integrityKeyBitSize, encryptionKeyBitSize),
                        Mode = CipherMode.CBC,
                        Padding = PaddingMode.PKCS7,
                        BlockSize = 128,
                        IV = initializationVector
                    };
                    // The AES key is the part of the content key after the HMAC bytes; e.g. for
                    // A256CBC_HS512, bytes 32 to 63.
                    using (aesAlgo)
                    {
                        // In read mode the decryptor pulls ciphertext from the memory stream and
                        // removes the PKCS7 padding at the end of the data.
                        using (var crypto = new CryptoStream(stream, aesAlgo.CreateDecryptor(aesAlgo.Key, aesAlgo.IV), CryptoStreamMode.Read))
                        {
                            // Might need to decompress the body first..
                            Stream deflator;
                            // Compression was applied before encryption, so decompression wraps
                            // the decrypting stream and the JSON reader receives plain claims.
                            if (header.Compression == JweCompression.Deflate)
                            {
                                deflator = new DeflateStream(crypto, CompressionMode.Decompress);
                            }
                            else if (header.Compression == JweCompression.None)
                            {
                                deflator = null;
                            }
                            else
                            {
                                throw new InvalidDataException("Unknown compression mode");
                            }

                            // A using block on a null reference does nothing, so the uncompressed
                            // case needs no extra branch; claims are read from whichever stream is
                            // outermost.
                            using (deflator)
                            {
                                claims = JsonSerializer.FromStream<JwtClaimsSet>(deflator ?? (Stream)crypto);
                            }
                        }
                    }
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }

            // Reached only when every check above passed; an exception earlier leaves the state
            // Encrypted, so Decrypt can be called again, e.g. with another key.
            state = JweState.Decrypted;
        }

        /// <summary>
        /// Encrypt given an X509v3 certificate containing an RSA public key.
        /// </summary>
        /// <param name="certificate"></param>
        /// <exception cref="InvalidOperationException"/>
        /// <exception cref="InvalidDataException"/>
        public void Encrypt(X509Certificate2 certificate)
        {
            // Encryption needs only the public key, which encrypts the content key in the RSA
            // modes.
            var publicKey = certificate.GetRSAPublicKey();
            if (publicKey != null)
            {
                Encrypt(publicKey, null);
            }
            else
            {
                throw new InvalidOperationException("Certificate does not posess public RSA key.");
            }
        }

        /// <summary>
        /// Encrypt given an RSA public key.
        /// </summary>
        /// <param name="rsa"></param>
        /// <exception cref="InvalidOperationException"/>
        /// <exception cref="InvalidDataException"/>
        public void Encrypt(RSACryptoServiceProvider rsa)
        {
            // RSACryptoServiceProvider derives from RSA, so the RSA branch of the private overload
            // accepts it.
            Encrypt(rsa, null);
        }

        /// <summary>
        /// Encrypt given HMACSHA key.
        /// </summary>
        /// <param name="key"></param>
        /// <exception cref="PlatformNotSupportedException"/>
        /// <exception cref="InvalidOperationException"/>
        /// <exception cref="InvalidDataException"/>
        public void Encrypt(byte[] key)
        {
            Encrypt(null, key);
        }

        /// <summary>
        /// Encrypt given an AsymmectricAlgorithm or a byte[] key.
        /// </summary>
        /// <param name="encryptionAlgorithm"></param>
        /// <param name="key"></param>
        /// <exception cref="InvalidOperationException"/>
        /// <exception cref="InvalidDataException"/>
        private void Encrypt(AsymmetricAlgorithm encryptionAlgorithm, byte[] key)
        {
            // Only an instance built from header and claims can be encrypted, and only once,
            // because success moves the state to Encrypted.
            if (state != JweState.Unencrypted)
            {
                throw new InvalidOperationException();
            }

            var random = RandomNumberGenerator.Create();

            // With A128KW the given key wraps a fresh content key.
            byte[] keyEncryptionKey = null;
            // Clearing key after keeping it as the key-encryption key makes the branch below
            // generate a random content key; wrapping happens only after the claims are encrypted.
            if (this.header.Algorithm == JweAlgorithm.A128KW)
            {
                keyEncryptionKey = key ?? throw new InvalidOperationException();
                key = null;
            }

            // Serialized once and used both as MAC input and, at the end, as the first token
            // segment, so the tag covers exactly the emitted header bytes.
            var header = this.header.SerializeHeader();
            byte[] challengeKey = null, integrityCheckValue = null, cipherText = null;

            using (var stream = new MemoryStream(1024))
            {
                if (this.header.KeyMode == JweKeyMode.CbcHmac)
                {
                    int encryptionKeyBitSize;
                    int integrityKeyBitSize;
                    KeyedHashAlgorithm integrityAlgo;

                    if (this.header.Encryption == JweEncryption.A128CBC_HS256)
                    {
                        encryptionKeyBitSize = 16;
                        integrityKeyBitSize = 16;
                        integrityAlgo = new HMACSHA256();
                    }
                    else if (this.header.Encryption == JweEncryption.A192CBC_HS384)
                    {
                        encryptionKeyBitSize = 24;
                        integrityKeyBitSize = 24;
                        integrityAlgo = new HMACSHA384();
                    }
                    else if (this.header.Encryption == JweEncryption.A256CBC_HS512)
                    {
                        encryptionKeyBitSize = 32;
                        integrityKeyBitSize = 32;
                        integrityAlgo = new HMACSHA512();
                    }
                    else
                    {
                        throw new InvalidOperationException("Unknown encryption key bit size.");
                    }

                    // A missing key (RSA modes or A128KW) is replaced by random bytes of the exact
                    // size; a supplied key (Direct) must already have that size, e.g. 48 bytes for
                    // A192CBC_HS384.
                    if (key == null)
                    {
                        key = new byte[integrityKeyBitSize + encryptionKeyBitSize];
                        random.GetBytes(key);
                    }
                    else if (key.Length != (integrityKeyBitSize + encryptionKeyBitSize))
                    {
                        throw new InvalidDataException("The hash size is incorrect for the selected algorithm.");
                    }

                    // A fresh random 16-byte IV is drawn for each encryption and stored as the
                    // token's IV segment.
                    if (challengeKey == null)
                    {
                        challengeKey = new byte[128 / 8];
                        random.GetBytes(challengeKey);
                    }
                    else if (challengeKey.Length != (128 / 8))
                    {
                        throw new InvalidDataException("Initialization vector must be 128 bits.");
                    }

                    // Same split as in Decrypt, HMAC key first and AES key after it, so both
                    // directions slice the content key the same way.
                    integrityAlgo.Key = key.Segment(0, integrityKeyBitSize);

                    var aesAlgo = new AesManaged();
                    aesAlgo.Key = key.Segment(integrityKeyBitSize, encryptionKeyBitSize);
                    aesAlgo.Mode = CipherMode.CBC;
                    aesAlgo.Padding = PaddingMode.PKCS7;
                    aesAlgo.BlockSize = 128;
                    aesAlgo.IV = challengeKey;
                    using (aesAlgo)
                    {
                        using (var crypto = new CryptoStream(stream, aesAlgo.CreateEncryptor(aesAlgo.Key, aesAlgo.IV), CryptoStreamMode.Write))
                        {
                            // If the configuration asks us to compress, then do so..
                            Stream deflator;
                            // Compression sits in front of encryption: claims are deflated first,
                            // and the compressed bytes are what gets encrypted.
                            if (this.header.Compression == JweCompression.Deflate)
                            {
                                deflator = new DeflateStream(crypto, CompressionMode.Compress);
                            }
                            else if (this.header.Compression == JweCompression.None)
                            {
                                deflator = null;
                            }
                            else
                            {
                                throw new InvalidDataException();
                            }

                            // Disposing the deflate stream first flushes its last compressed block
                            // into the crypto stream; disposing the crypto stream then writes the
                            // final padded block. Reading the buffer before both are closed would
                            // miss those bytes.
                            using (deflator)
                            {
                                JsonSerializer.ToStream(claims, deflator ?? (Stream)crypto);
                            }
                        }
                    }

                    // Taken after the crypto stream is disposed so the final block is included;
                    // MemoryStream.ToArray still works on a closed stream.
                    cipherText = stream.ToArray();

                    using (integrityAlgo)
                    {
                        // The tag covers the serialized header, the IV and the ciphertext, the
                        // same inputs Decrypt recomputes from the parsed token.
                        integrityCheckValue = ComputeIntegrityCheckValue(integrityAlgo, header, challengeKey, cipherText);
                    }
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }

            // Perform asymmetric encryption on the content key with the RSA public key.
            if (this.header.Algorithm == JweAlgorithm.Direct)
            {
                // Direct sends no key segment, and ToString then writes an empty segment between
                // the dots.
                encryptedContentKey = null;
            }
            else if (this.header.Algorithm == JweAlgorithm.A128KW)
            {
                // The random content key is wrapped under the caller's key-encryption key and
                // travels in the token.
                encryptedContentKey = AesKeyWrap.Wrap(keyEncryptionKey, key);
            }
            else if (this.header.Algorithm == JweAlgorithm.RSA1_5 || this.header.Algorithm == JweAlgorithm.RSA_OAEP)
            {
                if (encryptionAlgorithm is RSA rsa)
                {
                    var padding = this.header.Algorithm == JweAlgorithm.RSA_OAEP ? RSAEncryptionPadding.OaepSHA1 : RSAEncryptionPadding.Pkcs1;
                    // key here is the random content key generated above, since the RSA overloads
                    // pass no byte key.
                    encryptedContentKey = rsa.Encrypt(key, padding);
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
            else
            {
                throw new InvalidOperationException();
            }

            // These fields and the state change are written only after the key step succeeds, so a
            // failure anywhere above leaves the instance Unencrypted and usable for another
            // attempt.
            this.initializationVector = challengeKey;
            this.cipherText = cipherText;
            this.integrityCheckValue = integrityCheckValue;
            this.additionalAuthenticationData = header;
            this.state = JweState.Encrypted;
        }

        public static JsonWebEncryption Parse(string token)
        {
            // A compact JWE has exactly five dot-separated segments, some of which may be empty;
            // any other count throws before decoding.
            var elements = token.Split('.');
            if (elements.Length != 5)
            {
                throw new InvalidDataException();
            }

            return new JsonWebEncryption(elements);
        }

        public override string ToString()
        {
            // Base64Url.Encode returns null for a null part, and string concatenation treats null
            // as empty, so a Direct token prints as header..iv.ciphertext.tag.
            return Base64Url.Encode(additionalAuthenticationData) + "." +
                Base64Url.Encode(encryptedContentKey) + "." +
                Base64Url.Encode(initializationVector) + "." +
                Base64Url.Encode(cipherText) + "." +
                Base64Url.Encode(integrityCheckValue);
        }
    }
}
