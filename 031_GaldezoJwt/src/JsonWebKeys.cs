/*
 * Models a JSON Web Key and a key set for the Galdezo.Json serializer. A JsonWebKey is filled from
 * an RSA certificate or RSA parameters, can carry a Base64 certificate chain built through
 * X509Chain, and can be turned back into an RSA provider holding only the public part. Keys are
 * matched by id and usage, ignoring case, and JsonWebKeySet uses that match so that Set replaces
 * an entry instead of adding a second one with the same id and usage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Galdezo.Json;

namespace Galdezo.Jwt
{
    // https://tools.ietf.org/html/rfc7517

    [JsonObject]
    public sealed class JsonWebKey
    {
        /// <summary>
        /// "kid" (Key ID) Parameter
        /// </summary>
        [JsonProperty(Name = "kid", Ignore = IgnoreCondition.WhenEmpty)]
        public string Id { get; set; }

        /// <summary>
        /// Type of Key ("kty").
        /// </summary>
        [JsonProperty(Name = "kty", Required = true)]
        public string Type { get; set; }

        /// <summary>
        /// Intended usage.
        /// </summary>
        [JsonProperty(Name = "use", Ignore = IgnoreCondition.WhenEmpty)]
        public string Usage { get; set; }

        /// <summary>
        /// "n" (Modulus) Paramete
        /// </summary>
        [JsonProperty(Name = "n", Ignore = IgnoreCondition.WhenEmpty)]
        public string Modulus { get; set; }

        /// <summary>
        /// "e" (Exponent) Parameter
        /// </summary>
        [JsonProperty(Name = "e", Ignore = IgnoreCondition.WhenEmpty)]
        public string PublicExponent { get; set; }

        /// <summary>
        /// "d" (Private exponent) Parameter
        /// </summary>
        [JsonProperty(Name = "d", Ignore = IgnoreCondition.WhenEmpty)]
        public string PrivateExponent { get; set; }

        /// <summary>
        /// "crv"
        /// </summary>
        [JsonProperty(Name = "crv", Ignore = IgnoreCondition.WhenEmpty)]
        public string EllipticCurveType { get; set; }

        /// <summary>
        /// "x"
        /// </summary>
        [JsonProperty(Name = "x", Ignore = IgnoreCondition.WhenEmpty)]
        public string X { get; set; }

        /// <summary>
        /// "y"
        /// </summary>
        [JsonProperty(Name = "y", Ignore = IgnoreCondition.WhenEmpty)]
        public string Y { get; set; }

        /// <summary>
        /// "x5c" (X.509 Certificate Chain) Parameter.
        /// </summary>
        [JsonProperty(Name = "x5c", Ignore = IgnoreCondition.WhenEmpty)]
        public string[] Chain { get; set; }

        /// <summary>
        /// Uses the certificate's RSA public key; a certificate without one returns false and
        /// leaves this key unchanged. The private exponent is written only when requested and
        /// present in the exported parameters, and an existing PrivateExponent is never cleared.
        /// </summary>
        public bool Set(X509Certificate2 certificate, bool setPrivateKey)
        {
            var parameters = certificate.GetRSAPublicKey()?.ExportParameters(setPrivateKey);
            if (parameters != null)
            {
                Type = "RSA512";
                // The numbers are stored Base64Url-encoded, the form that AsAsymmetricAlgorithm
                // decodes back.
                PublicExponent = Base64Url.Encode(parameters.Value.Exponent);
                Modulus = Base64Url.Encode(parameters.Value.Modulus);
                if (setPrivateKey && parameters.Value.D != null)
                {
                    PrivateExponent = Base64Url.Encode(parameters.Value.D);
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills the same fields as the certificate overload but always returns true; as there, an
        /// existing PrivateExponent is kept when setPrivateKey is false or D is null.
        /// </summary>
        public bool Set(RSAParameters rsaParameters, bool setPrivateKey)
        {
            Type = "RSA512";
            PublicExponent = Base64Url.Encode(rsaParameters.Exponent);
            Modulus = Base64Url.Encode(rsaParameters.Modulus);
            if (setPrivateKey && rsaParameters.D != null)
            {
                PrivateExponent = Base64Url.Encode(rsaParameters.D);
            }
            return true;
        }

        public bool IsEmpty()
        {
            switch (Type?.ToUpperInvariant())
            {
                case "RSA512": // https://tools.ietf.org/html/rfc7518
                    return !string.IsNullOrEmpty(PublicExponent) && string.IsNullOrEmpty(Modulus);
                case "EC": 
                    return !string.IsNullOrEmpty(X) && string.IsNullOrEmpty(Y);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds the path from the certificate towards its root, allowing an unknown root and
        /// searching collection as extra certificates. On failure it returns false and keeps the
        /// previous Chain, unless ignoreChainErrors is set; then whatever elements were found are
        /// stored.
        /// </summary>
        public bool SetChain(X509Certificate2 certificate, X509Certificate2Collection collection, bool useMachineContext = false, bool ignoreChainErrors = false)
        {
            if (certificate == null)
            {
                throw new ArgumentException("Certificate specified is not valid.", nameof(certificate));
            }
            var chain = new X509Chain(useMachineContext);
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            if (collection != null)
            {
                chain.ChainPolicy.ExtraStore.AddRange(collection);
            }
            if (!chain.Build(certificate) && !ignoreChainErrors)
            {
                return false;
            }
            var certs = new string[chain.ChainElements.Count];
            for (var i = 0; i < chain.ChainElements.Count; i++)
            {
                // Each element is exported as DER and encoded with standard Base64, not Base64Url,
                // which is the form GetChain reads back; the order follows X509Chain, end
                // certificate first.
                certs[i] = Convert.ToBase64String(chain.ChainElements[i].Certificate.Export(X509ContentType.Cert));
            }
            Chain = certs;
            return true;
        }

        /// <summary>
        /// An absent Chain gives an empty collection, not null; each entry must be valid standard
        /// Base64, or FromBase64String throws.
        /// </summary>
        public X509Certificate2Collection GetChain()
        {
            var chain = new X509Certificate2Collection();
            if (Chain != null)
            {
                foreach (var cert in Chain)
                {
                    chain.Add(new X509Certificate2(Convert.FromBase64String(cert)));
                }
            }
            return chain;
        }

        /// <summary>
        /// Type is matched ignoring case. Only exponent and modulus are imported, so the returned
        /// provider holds no private key even when PrivateExponent is set.
        /// </summary>
        public AsymmetricAlgorithm AsAsymmetricAlgorithm()
        {
            switch (Type?.ToUpperInvariant())
            {
                case "RSA512": // https://tools.ietf.org/html/rfc7518
                    var param = new RSAParameters
                    {
                        Exponent = Base64Url.Decode(PublicExponent),
                        Modulus = Base64Url.Decode(Modulus)
                    };
                    var provider = new RSACryptoServiceProvider();
                    provider.ImportParameters(param);
                    return provider;

                case "EC":
                    throw new NotSupportedException("Asymmetric functions with elliptic curve keys are not supported yet.");

                default:
                    throw new NotSupportedException($"Asymmetric functions with keys of type '{Type}' are not supported yet.");
            }
        }

        /// <summary>
        /// XORs the key material with Id and Usage; for RSA the private exponent is used in place
        /// of the public one when present. Types other than RSA512 and EC throw.
        /// </summary>
        public override int GetHashCode()
        {
            int hash;
            switch (Type?.ToUpperInvariant())
            {
                case "RSA512":
                    hash = (PrivateExponent ?? PublicExponent).GetHashCode() ^ Modulus.GetHashCode();
                    break;
                case "EC":
                    hash = X.GetHashCode() ^ Y.GetHashCode();
                    break;
                default:
                    throw new NotSupportedException($"Keys of type '{Type}' are not supported yet.");
            }
            return hash ^ (Id?.GetHashCode() ?? 0) ^ (Usage?.GetHashCode() ?? 0);
        }

        public override bool Equals(object obj)
        {
            return GetHashCode() == obj?.GetHashCode();
        }

        /// <summary>
        /// Both Id and Usage must match. A null on this side matches only a null argument;
        /// otherwise case is ignored, e.g. Id "Sig1" matches "sig1".
        /// </summary>
        public bool Same(string id, string usage)
        {
            return (Id?.Equals(id, StringComparison.OrdinalIgnoreCase) ?? (id == null)) &&
                (Usage?.Equals(usage, StringComparison.OrdinalIgnoreCase) ?? (usage == null));
        }

        public bool Same(JsonWebKey otherKey)
        {
            return otherKey != null && Same(otherKey.Id, otherKey.Usage);
        }

        /// <summary>
        /// Same rule as Same, applied to usage alone.
        /// </summary>
        public bool SameUsage(string usage)
        {
            return Usage?.Equals(usage, StringComparison.OrdinalIgnoreCase) ?? (usage == null);
        }

        public static JsonWebKey Parse(string webKey)
        {
            return JsonSerializer.FromString<JsonWebKey>(webKey);
        }

        public override string ToString()
        {
            return JsonSerializer.ToString(this);
        }
    }

    /// <summary>
    /// Keys starts as an empty list, so Get and Set work on a newly created set.
    /// </summary>
    [JsonObject]
    public sealed class JsonWebKeySet
    {
        [JsonProperty(Required = true)]
        public List<JsonWebKey> Keys { get; set; } = new List<JsonWebKey>();

        public JsonWebKeySet()
        {
        }

        /// <summary>
        /// Copies the sequence into a new list, so later changes to the source do not reach the
        /// set.
        /// </summary>
        public JsonWebKeySet(IEnumerable<JsonWebKey> keys)
        {
            Keys = keys.ToList();
        }

        /// <summary>
        /// Returns the first key whose Id and Usage equal the arguments, ignoring case, or null
        /// when none does.
        /// </summary>
        public JsonWebKey Get(string id, string usage)
        {
            foreach (var key in Keys)
            {
                if (key.Id.Equals(id, StringComparison.OrdinalIgnoreCase) &&
                    key.Usage.Equals(usage, StringComparison.OrdinalIgnoreCase))
                {
                    return key;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the first key with the same id and usage through Same. A different instance found
        /// that way is removed and newKey is appended at the end; with no match newKey is just
        /// appended; if newKey itself is the match, the list is left as it is.
        /// </summary>
        public void Set(JsonWebKey newKey)
        {
            JsonWebKey oldKey = null;
            foreach (var key in Keys)
            {
                if (key.Same(newKey))
                {
                    oldKey = key;
                    break;
                }
            }
            if (!ReferenceEquals(oldKey, newKey)) // Rather unlikely, just a good sanity check.
            {
                if (oldKey != null)
                {
                    Keys.Remove(oldKey);
                }
                Keys.Add(newKey);
            }
        }
    }
}
