/*
 * Describes a JWE header with its key-management algorithm, content encryption, key id, type and
 * compression, and converts it to and from UTF-8 JSON through the private JweHeaderModel.
 * DeserializeHeader maps fixed strings to enum values and throws InvalidDataException for any alg,
 * enc or zip it does not list. SerializeHeader maps back and leaves typ null when it is "JWT" and
 * zip null when there is no compression; DeserializeHeader restores both defaults, so a round trip
 * keeps them. KeyMode is derived inside the constructors from the encryption value.
 */
using System.IO;
using Galdezo.Json;

namespace Galdezo.Jwt
{
    public sealed partial class JweHeader
    {
        private readonly JweAlgorithm _algorithm;
        private readonly JweEncryption _encryption;
        /// <summary>
        /// Set only by the constructors; callers inside the library read it through KeyMode.
        /// </summary>
        private readonly JweKeyMode _keyMode;
        private string _keyId;
        private JweCompression _compression;

        public string Type { get; set; } = "JWT";

        public JweEncryption Encryption => _encryption;
        internal JweKeyMode KeyMode => _keyMode;

        public JweAlgorithm Algorithm
        {
            get { return _algorithm; }
        }

        public string KeyId
        {
            get { return _keyId; }
            set { _keyId = value; }
        }

        public JweCompression Compression
        {
            get { return _compression; }
            set { _compression = value; }
        }

        /// <summary>
        /// Defaults to A128CBC-HS256 with the CBC/HMAC key mode.
        /// </summary>
        public JweHeader(JweAlgorithm alg)
        {
            _algorithm = alg;
            _encryption = JweEncryption.A128CBC_HS256;
            _keyMode = JweKeyMode.CbcHmac;
        }

        /// <summary>
        /// KeyMode is set only for the three CBC/HMAC encryptions; any other value leaves the
        /// enum's default.
        /// </summary>
        public JweHeader(JweAlgorithm alg, JweEncryption enc)
        {
            Type = "JWT";
            _algorithm = alg;
            _encryption = enc;

            if (enc == JweEncryption.A128CBC_HS256
                || enc == JweEncryption.A192CBC_HS384
                || enc == JweEncryption.A256CBC_HS512)
            {
                _keyMode = JweKeyMode.CbcHmac;
            }
        }

        public JweHeader(JweAlgorithm alg, string keyId)
            : this(alg)
        {
            KeyId = keyId;
        }

        public JweHeader(JweAlgorithm alg, JweEncryption enc, string keyId)
            : this(alg, enc)
        {
            KeyId = keyId;
        }

        /// <summary>
        /// Each of alg, enc and zip must match a listed string exactly, case included, or the call
        /// throws InvalidDataException naming the value.
        /// </summary>
        internal static JweHeader DeserializeHeader(byte[] utf8Bytes)
        {
            JweHeaderModel header = JsonSerializer.FromBytes<JweHeaderModel>(utf8Bytes);

            JweAlgorithm alg;

            switch (header.algorithm)
            {
                case "RSA_OAEP":
                    alg = JweAlgorithm.RSA_OAEP;
                    break;
                case "RSA1_5":
                    alg = JweAlgorithm.RSA1_5;
                    break;
                case "dir":
                    alg = JweAlgorithm.Direct;
                    break;
                case "A128KW":
                    alg = JweAlgorithm.A128KW;
                    break;
                default:
                    throw new InvalidDataException($"JsonWebSignature.Header doesn't support algorithm {header.algorithm}");
            }

            JweEncryption enc;

            switch (header.encryption)
            {
                case "A128CBC-HS256":
                    enc = JweEncryption.A128CBC_HS256;
                    break;
                case "A192CBC-HS384":
                    enc = JweEncryption.A192CBC_HS384;
                    break;
                case "A256CBC-HS512":
                    enc = JweEncryption.A256CBC_HS512;
                    break;
                default:
                    throw new InvalidDataException($"JsonWebEncryption.Header doesn't support enc {header.encryption}");
            }

            JweCompression zip;

            switch (header.compression)
            {
                case "DEF":
                    zip = JweCompression.Deflate;
                    break;
                // An empty or missing zip both mean no compression.
                case "":
                case null:
                    zip = JweCompression.None;
                    break;
                default:
                    throw new InvalidDataException($"JsonWebEncryption.Header doesn't support zip {header.compression}");
            }

            // Goes through the (alg, enc) constructor so KeyMode is derived again, not read from
            // the JSON; a missing typ becomes "JWT".
            return new JweHeader(alg, enc)
            {
                KeyId = header.keyId,
                Type = header.type ?? "JWT",
                Compression = zip
            };
        }

        internal byte[] SerializeHeader()
        {
            // Type "JWT" is written as null so the WhenNull rule drops typ, matching the default
            // DeserializeHeader restores.
            JweHeaderModel header = new JweHeaderModel
            {
                keyId = KeyId,
                type = Type == "JWT" ? null : Type
            };

            // Enum values with no case leave the alg field null.
            switch (Algorithm)
            {
                case JweAlgorithm.RSA1_5:
                    header.algorithm = "RSA1_5";
                    break;
                case JweAlgorithm.RSA_OAEP:
                    header.algorithm = "RSA_OAEP";
                    break;

                case JweAlgorithm.Direct:
                    header.algorithm = "dir";
                    break;
                case JweAlgorithm.A128KW:
                    header.algorithm = "A128KW";
                    break;
            }

            switch (Encryption)
            {
                case JweEncryption.A128CBC_HS256:
                    header.encryption = "A128CBC-HS256";
                    break;
                case JweEncryption.A192CBC_HS384:
                    header.encryption = "A192CBC-HS384";
                    break;
                case JweEncryption.A256CBC_HS512:
                    header.encryption = "A256CBC-HS512";
                    break;
            }

            switch (Compression)
            {
                // Null makes the WhenNull rule drop zip from the JSON entirely.
                case JweCompression.None:
                    header.compression = null;
                    break;

                case JweCompression.Deflate:
                    header.compression = "DEF";
                    break;
            }

            return JsonSerializer.ToBytes(header);
        }

        /// <summary>
        /// Inherits the typ field from JsonWebToken.BaseHeader; alg and enc are marked required,
        /// the rest are omitted when null.
        /// </summary>
        private sealed class JweHeaderModel : JsonWebToken.BaseHeader
        {
            [JsonProperty(Name = "alg", Required = true)]
            internal string algorithm;
            [JsonProperty(Name = "kid", Ignore = IgnoreCondition.WhenNull)]
            internal string keyId;
            [JsonProperty(Name = "enc", Required = true)]
            internal string encryption;
            [JsonProperty(Name = "zip", Ignore = IgnoreCondition.WhenNull)]
            internal string compression;
        }
    }
}
