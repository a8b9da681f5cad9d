using System.IO;
using System.Security.Cryptography;
using Galdezo.Json;
using Galdezo.Common;

namespace Galdezo.Jwt
{
    /// <summary>
    /// A representation of JSON web token (JWT) which serves as container for JWE and JWS.
    /// </summary>
    public abstract class JsonWebToken
    {
        /// <summary>
        /// The type this JWT represensts, either JWE, JWS or JWT.
        /// </summary>
        public abstract JsonWebTokenType Type { get; }

        /// <summary>
        /// The claims.
        /// </summary>
        public abstract JwtClaimsSet Claims { get; }

        protected JsonWebToken()
        {
        }

        /// <summary>
        /// Helper method for populating a JSON web token from a string.
        /// </summary>
        public static JsonWebToken Parse(string token)
        {
            string[] components = token.Split('.');

            if (components.Length == 3)
            {
                return new JsonWebSignature(components);
            }
            else if (components.Length == 5)
            {
                return new JsonWebEncryption(components);
            }

            throw new InvalidDataException();
        }

        public static JsonWebToken Parse(RSACryptoServiceProvider rsa, string token)
        {
            string[] components = token.Split('.');
            if (components.Length == 3)
            {
                JsonWebSignature jws = new JsonWebSignature(components);
                jws.VerifySignature(rsa);
                return jws;
            }
            else if (components.Length == 5)
            {
                JsonWebEncryption jwe = new JsonWebEncryption(components);
                jwe.Decrypt(rsa);
                return jwe;
            }

            throw new InvalidDataException();
        }

        /// <summary>
        /// Parses a token and verifies (JWS) or decrypts (JWE) it with a shared key.
        /// </summary>
        public static JsonWebToken Parse(byte[] key, string token)
        {
            string[] components = token.Split('.');
            if (components.Length == 3)
            {
                JsonWebSignature jws = new JsonWebSignature(components);
                jws.VerifySignature(key);
                return jws;
            }
            else if (components.Length == 5)
            {
                JsonWebEncryption jwe = new JsonWebEncryption(components);
                jwe.Decrypt(key);
                return jwe;
            }

            throw new InvalidDataException();
        }

        internal class BaseHeader
        {
            [JsonProperty(Name = "typ", Ignore = IgnoreCondition.WhenNull)]
            internal string type;
        }
    }
}
