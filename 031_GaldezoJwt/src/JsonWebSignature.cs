/*
 * Holds a JWS made of a header and a claims set, signs it with HMAC (HS256/384/512) or RSA PKCS#1
 * (RS256/384/512), checks signatures, and writes it out in compact, JSON or dictionary form. The
 * raw header, payload and signature bytes are state shared by every method: Sign or the parsing
 * constructor fills them, VerifySignature recomputes over them, and the output methods
 * base64url-encode them. State moves from Unsigned to Signed on Sign or on parsing a token with a
 * non-empty signature, then to Verified after a successful check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Galdezo.Json;
using Galdezo.Common;

namespace Galdezo.Jwt
{
    /// <summary>
    /// A JSON Web Signature (JWS) represents content secured with digital signatures using JSON-based data structures.
    /// </summary>
    public sealed class JsonWebSignature : JsonWebToken
    {
        private readonly JwsHeader _header;
        private readonly JwtClaimsSet _claims;

        /// <summary>
        /// Raw JSON bytes of header and payload, not base64url; encoding happens only when the
        /// signing input or output strings are built. Kept as received after parsing, so
        /// verification covers the exact bytes that were signed.
        /// </summary>
        private byte[] _encodedHeader;
        private byte[] _encodedPayload;
        private byte[] _signature;

        /// <summary>
        /// Unsigned, Signed or Verified; VerifySignature refuses to run while Unsigned.
        /// </summary>
        private JwsState _state = JwsState.Unsigned;

        public JwsState State
        {
            get
            {
                return _state;
            }
        }

        public JwsHeader Header => _header;

        // ReSharper disable once ArrangeModifiersOrder
        public override JsonWebTokenType Type => JsonWebTokenType.JWS;

        // ReSharper disable once ArrangeModifiersOrder
        public override JwtClaimsSet Claims => _claims;

        /// <summary>
        /// Encoded fields stay null here; Sign fills them, and ToString fills them itself only for
        /// the "none" algorithm.
        /// </summary>
        public JsonWebSignature(JwsHeader header, JwtClaimsSet claims)
        {
            _state = JwsState.Unsigned;
            _header = header;
            _claims = claims;
        }

        /// <summary>
        /// Takes the three dot-separated parts from Parse. An empty payload part becomes an empty
        /// array, and an empty signature part becomes null, which leaves the token Unsigned; "h.p."
        /// therefore parses but cannot be verified.
        /// </summary>
        internal JsonWebSignature(string[] components)
        {
            _encodedHeader = Base64Url.Decode(components[0]);
            _encodedPayload = components[1].Length > 0 ? Base64Url.Decode(components[1]) : Array.Empty<byte>();
            _signature = components[2].Length > 0 ? Base64Url.Decode(components[2]) : null;
            _state = _signature == null ? JwsState.Unsigned : JwsState.Signed;

            _header = JwsHeader.DeserializeHeader(_encodedHeader);

            _claims = JsonSerializer.FromBytes<JwtClaimsSet>(_encodedPayload);
        }

        /// <summary>
        /// Picks the HMAC variant from the header algorithm; any non-HS algorithm throws before any
        /// field changes.
        /// </summary>
        public void Sign(byte[] key)
        {
            byte[] payload = JsonSerializer.ToBytes(_claims);

            KeyedHashAlgorithm algorithm;

            switch (_header.Algorithm)
            {
                case JwsAlgorithm.HS256:
                    algorithm = new HMACSHA256(key);
                    break;
                case JwsAlgorithm.HS384:
                    algorithm = new HMACSHA384(key);
                    break;
                case JwsAlgorithm.HS512:
                    algorithm = new HMACSHA512(key);
                    break;
                default:
                    throw new InvalidOperationException();
            }

            // The header is serialized at signing time, so header properties set before this call
            // end up in the output and in the signed bytes.
            _encodedHeader = _header.SerializeHeader();

            using (algorithm)
            {
                // Signing input is ASCII of base64url(header) + "." + base64url(payload), the same
                // string VerifySignature rebuilds.
                _signature = algorithm.ComputeHash(Encoding.ASCII.GetBytes(Base64Url.Encode(_encodedHeader) + "." + Base64Url.Encode(payload)));
            }

            _encodedPayload = payload;
            // Fields and state are assigned only after the hash succeeds.
            _state = JwsState.Signed;
        }

        /// <summary>
        /// Needs an RSA private key in the certificate; without one it throws before touching any
        /// state.
        /// </summary>
        public void Sign(X509Certificate2 certificate)
        {
            RSA rsa = certificate.GetRSAPrivateKey();

            if (rsa == null) throw new InvalidOperationException("Expecting private key");
            Sign(rsa);
        }

        public void Sign(AsymmetricAlgorithm asymmetricAlgorithm)
        {
            // Null claims give a null payload, which then feeds the signing input as is.
            byte[] payload = _claims == null ? null : JsonSerializer.ToBytes(_claims);

            HashAlgorithmName hashName;

            switch (_header.Algorithm)
            {
                case JwsAlgorithm.RS256:
                    hashName = HashAlgorithmName.SHA256;
                    break;
                case JwsAlgorithm.RS384:
                    hashName = HashAlgorithmName.SHA384;
                    break;
                case JwsAlgorithm.RS512:
                    hashName = HashAlgorithmName.SHA512;
                    break;
                default:
                    throw new InvalidOperationException();
            }

            // Assigned before the key type check, so an ECDsa or other unsupported key leaves
            // _encodedHeader updated while state stays unchanged.
            _encodedHeader = _header.SerializeHeader();

            if (asymmetricAlgorithm is RSA rsa)
            {
                // PKCS#1 v1.5 padding with the hash chosen from the RS algorithm.
                _signature = rsa.SignData(Encoding.ASCII.GetBytes(Base64Url.Encode(_encodedHeader) + "." + Base64Url.Encode(payload)), hashName, RSASignaturePadding.Pkcs1);
            }
            else if (asymmetricAlgorithm is ECDsa)
            {
                throw new NotSupportedException("ECDsa is currently not supported");
            }
            else
            {
                throw new NotSupportedException("Algorithm type not supported");
            }

            _encodedPayload = payload;
            _state = JwsState.Signed;
        }

        /// <summary>
        /// Rebuilds the HMAC over the stored header and payload and compares it with the stored
        /// signature. A "none" or RS algorithm throws InvalidOperationException, and a mismatch
        /// throws InvalidDataException without changing state.
        /// </summary>
        public void VerifySignature(byte[] key)
        {
            if (_state == JwsState.Unsigned) throw new InvalidOperationException("The state is unsigned");

            KeyedHashAlgorithm algo;

            switch (_header.Algorithm)
            {
                case JwsAlgorithm.HS256:
                    algo = new HMACSHA256(key);
                    break;
                case JwsAlgorithm.HS384:
                    algo = new HMACSHA384(key);
                    break;
                case JwsAlgorithm.HS512:
                    algo = new HMACSHA512(key);
                    break;
                default:
                    throw new InvalidOperationException();
            }

            using (algo)
            {
                if (!algo.ComputeHash(Encoding.ASCII.GetBytes(Base64Url.Encode(_encodedHeader) + "." + Base64Url.Encode(_encodedPayload)))
                    .FastEquals(_signature))
                {
                    throw new InvalidDataException("Bad signature");
                }
            }

            _state = JwsState.Verified;
        }

        /// <summary>
        /// JsonWebToken.Parse passes an RSACryptoServiceProvider, which binds here and forwards to
        /// the general overload.
        /// </summary>
        public void VerifySignature(RSACryptoServiceProvider rsa)
        {
            VerifySignature((AsymmetricAlgorithm)rsa);
        }

        /// <summary>
        /// Only an RSACryptoServiceProvider instance is checked; any other RSA subclass falls
        /// through to the "Algorithm type not supported" branch.
        /// </summary>
        public void VerifySignature(AsymmetricAlgorithm asymmetricAlgorithm)
        {
            if (_state == JwsState.Unsigned)
            {
                throw new InvalidOperationException("The state is unsigned");
            }

            string algoId;

            switch (_header.Algorithm)
            {
                case JwsAlgorithm.RS256:
                    // VerifyData on RSACryptoServiceProvider takes the hash as an OID string,
                    // hence the CryptoConfig lookup.
                    algoId = CryptoConfig.MapNameToOID("SHA256");
                    break;
                case JwsAlgorithm.RS384:
                    algoId = CryptoConfig.MapNameToOID("SHA384");
                    break;
                case JwsAlgorithm.RS512:
                    algoId = CryptoConfig.MapNameToOID("SHA512");
                    break;
                default:
                    throw new InvalidOperationException();
            }

            if (asymmetricAlgorithm is RSACryptoServiceProvider rsa)
            {
                if (!rsa.VerifyData(
                    Encoding.ASCII.GetBytes(Base64Url.Encode(_encodedHeader) + "." + Base64Url.Encode(_encodedPayload)),
                    algoId,
                    _signature))
                {
                    throw new InvalidDataException("Bad signature");
                }
            }
            else if (asymmetricAlgorithm is ECDsa)
            {
                throw new NotSupportedException("ECDsa is currently not supported");
            }
            else
            {
                throw new NotSupportedException("Algorithm type not supported");
            }

            _state = JwsState.Verified;
        }

        /// <summary>
        /// Requires exactly three parts: "a.b.c" and "a.b." pass, "a.b" or a five-part JWE string
        /// throw InvalidDataException.
        /// </summary>
        public static JsonWebSignature Parse(string token)
        {
            string[] components = token.Split('.');

            if (components.Length != 3) throw new InvalidDataException();

            return new JsonWebSignature(components);
        }

        public override string ToString()
        {
            // With "none" no Sign call ever fills the encoded fields, so they are rebuilt from the
            // current header and claims on each call; for other algorithms the bytes from Sign or
            // parsing are used unchanged.
            if (_header.Algorithm == JwsAlgorithm.None)
            {
                _encodedHeader = _header.SerializeHeader();
                _encodedPayload = _claims == null ? null : JsonSerializer.ToBytes(_claims);
            }

            return Base64Url.Encode(_encodedHeader)
                   + "."
                   + Base64Url.Encode(_encodedPayload)
                   + "."
                   + Base64Url.Encode(_signature);
        }

        public string ToJson()
        {
            // Built by concatenation without escaping; the values are base64url text, whose
            // alphabet holds no quotes or backslashes. Header and payload sit in a single
            // recipients entry, with the signature at the top level.
            return "{\"recipients\":[{\"header\":\""
                   + Base64Url.Encode(_encodedHeader)
                   + "\",\"payload\":\""
                   + Base64Url.Encode(_encodedPayload)
                   + "\"}],\"signature\":\""
                   + Base64Url.Encode(_signature)
                   + "\"}";
        }

        public Dictionary<string, string> ToDictionary()
        {
            return new Dictionary<string, string>
            {
                ["header"] = Base64Url.Encode(_encodedHeader),
                ["payload"] = Base64Url.Encode(_encodedPayload) ?? "",
                ["signature"] = Base64Url.Encode(_signature) ?? ""
            };
        }
    }
}
