/*
 * Builds JsonWebKey objects from certificates or raw RSA parameters. When no id is given, one is
 * derived from the certificate's hash or from a SHA-256 of the RSA exponent and modulus, both as
 * Base64Url text. The short overloads derive the id and delegate to the long ones, which fill the
 * key through JsonWebKey.Set.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Galdezo.Jwt
{
    public static class JsonWebKeyExtensions
    {
        public static string GetJsonWebKeyId(this X509Certificate2 certificate)
        {
            // GetCertHash returns the certificate's SHA-1 thumbprint bytes, so the id changes when
            // the certificate is reissued, even if the key stays the same.
            return Base64Url.Encode(certificate.GetCertHash());
        }

        public static JsonWebKey AsJsonWebKey(this X509Certificate2 certificate, string usage = null, bool includePrivate = false)
        {
            return AsJsonWebKey(certificate, GetJsonWebKeyId(certificate), usage, includePrivate);
        }

        public static JsonWebKey AsJsonWebKey(this X509Certificate2 certificate, string id, string usage, bool includePrivate)
        {
            var jsonWebKey = new JsonWebKey { Id = id, Usage = usage };
            jsonWebKey.Set(certificate, includePrivate);
            return jsonWebKey;
        }

        public static string GetJsonWebKeyId(this RSAParameters rsaParameters)
        {
            // Compute the SHA-256 by digest the exponent first followed by then the modulus.
            using (var crypto = SHA256.Create())
            {
                // Exponent and modulus are hashed as one stream with no separator; the same pair
                // always gives the same id, whatever other fields the parameters hold.
                crypto.TransformBlock(rsaParameters.Exponent, 0, rsaParameters.Exponent.Length, rsaParameters.Exponent, 0);
                crypto.TransformFinalBlock(rsaParameters.Modulus, 0, rsaParameters.Modulus.Length);
                return Base64Url.Encode(crypto.Hash);
            }
        }

        public static JsonWebKey AsJsonWebKey(this RSAParameters rsaParameters, string usage = null, bool includePrivate = false)
        {
            return AsJsonWebKey(rsaParameters, GetJsonWebKeyId(rsaParameters), usage, includePrivate);
        }

        public static JsonWebKey AsJsonWebKey(this RSAParameters rsaParameters, string id, string usage, bool includePrivate)
        {
            var jsonWebKey = new JsonWebKey { Id = id, Usage = usage };
            jsonWebKey.Set(rsaParameters, includePrivate);
            return jsonWebKey;
        }
    }
}
