/*
 * Describes a JWS header with algorithm, key id, type, URL, nonce and an embedded JSON Web Key,
 * and converts it to and from UTF-8 JSON through the private JwsHeaderModel. DeserializeHeader
 * accepts seven algorithm names including "none" and reads back alg, kid, typ and jwk.
 * SerializeHeader writes all six fields, drops null ones, and drops typ when it is "JWT".
 */
using System.IO;
using Galdezo.Json;

namespace Galdezo.Jwt
{
    public sealed class JwsHeader
    {
        private readonly JwsAlgorithm _algorithm;
        private string _keyId;
        private string _url;
        private string _nonce;
        private JsonWebKey _jwk;
        /// <summary>
        /// "JWT" is the value that SerializeHeader leaves out and DeserializeHeader fills back in.
        /// </summary>
        public string Type { get; set; } = "JWT";

        public JwsAlgorithm Algorithm
        {
            get { return _algorithm; }
        }

        public string KeyId
        {
            get { return _keyId; }
            set { _keyId = value; }
        }

        public string Url
        {
            get { return _url; }
            set { _url = value; }
        }

        public string Nonce
        {
            get { return _nonce; }
            set { _nonce = value; }
        }

        public JsonWebKey Jwk
        {
            get { return _jwk; }
            set { _jwk = value; }
        }

        public JwsHeader(JwsAlgorithm alg)
        {
            _algorithm = alg;
        }

        public JwsHeader(JwsAlgorithm alg, string keyId)
        {
            Type = "JWT";
            _algorithm = alg;
            KeyId = keyId;
        }

        /// <summary>
        /// Algorithm names must match exactly, case included; anything else throws
        /// InvalidDataException.
        /// </summary>
        internal static JwsHeader DeserializeHeader(byte[] utf8Bytes)
        {
            JwsHeaderModel header = JsonSerializer.FromBytes<JwsHeaderModel>(utf8Bytes);

            JwsAlgorithm alg;

            switch (header.algorithm)
            {
                case "RS256":
                    alg = JwsAlgorithm.RS256;
                    break;
                case "RS384":
                    alg = JwsAlgorithm.RS384;
                    break;
                case "RS512":
                    alg = JwsAlgorithm.RS512;
                    break;
                case "HS256":
                    alg = JwsAlgorithm.HS256;
                    break;
                case "HS384":
                    alg = JwsAlgorithm.HS384;
                    break;
                case "HS512":
                    alg = JwsAlgorithm.HS512;
                    break;
                // "none" parses; JsonWebSignature then takes its state from the signature part
                // alone, and both VerifySignature overloads throw for this algorithm.
                case "none":
                    alg = JwsAlgorithm.None;
                    break;
                default:
                    throw new InvalidDataException($"JwsAlgorithm {header.algorithm} is either unknown or unsupported");
            }

            // Url and Nonce are not read here, so they stay null after parsing.
            return new JwsHeader(alg)
            {
                KeyId = header.keyId,
                Type = header.type ?? "JWT",
                Jwk = header.jwk
            };
        }

        /// <summary>
        /// Called by JsonWebSignature when signing, and by its ToString for "none", so the output
        /// reflects property values at that moment.
        /// </summary>
        internal byte[] SerializeHeader()
        {
            JwsHeaderModel header = new JwsHeaderModel
            {
                keyId = KeyId,
                type = Type == "JWT" ? null : Type,
                url = Url,
                nonce = Nonce,
                jwk = Jwk
            };

            // Enum values with no case keep the model's default "none".
            switch (Algorithm)
            {
                case JwsAlgorithm.RS256:
                    header.algorithm = "RS256";
                    break;
                case JwsAlgorithm.RS384:
                    header.algorithm = "RS384";
                    break;
                case JwsAlgorithm.RS512:
                    header.algorithm = "RS512";
                    break;
                case JwsAlgorithm.HS256:
                    header.algorithm = "HS256";
                    break;
                case JwsAlgorithm.HS384:
                    header.algorithm = "HS384";
                    break;
                case JwsAlgorithm.HS512:
                    header.algorithm = "HS512";
                    break;
                case JwsAlgorithm.None:
                    header.algorithm = "none";
                    break;
            }

            return JsonSerializer.ToBytes(header);
        }

        /// <summary>
        /// Inherits typ from JsonWebToken.BaseHeader; every field except alg is omitted when null.
        /// </summary>
        private sealed class JwsHeaderModel : JsonWebToken.BaseHeader
        {
            [JsonProperty(Name = "kid", Ignore = IgnoreCondition.WhenNull)]
            internal string keyId;
            [JsonProperty(Name = "url", Ignore = IgnoreCondition.WhenNull)]
            internal string url;
            [JsonProperty(Name = "nonce", Ignore = IgnoreCondition.WhenNull)]
            internal string nonce;
            [JsonProperty(Name = "jwk", Ignore = IgnoreCondition.WhenNull)]
            internal JsonWebKey jwk;
            /// <summary>
            /// Starts as "none", so alg is always written even if no switch case sets it.
            /// </summary>
            [JsonProperty(Name = "alg", Required = true)]
            internal string algorithm = "none";
        }
    }
}
