/*
 * Turns a signed license token string into a read-only view of its claims. Parse builds an RSA key
 * from the embedded certificate and hands it with the raw string to JsonWebToken.Parse. The
 * constructor then maps the resulting claims into typed fields and a feature table. Callers can
 * then test token freshness through Expired and individual feature grants through HasFeature.
 */
using Galdezo.Jwt;
using Galdezo.Json;

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;
using System.IO;
using System.Net;

using static Galdezo.Licensing.Resources;

namespace Galdezo.Licensing
{
    /// <summary>
    /// Instances come only from Parse or the internal constructor, and every field is fixed once
    /// construction finishes.
    /// </summary>
    public class AccessToken
    {
        private static readonly X509Certificate2 PublicKey = new X509Certificate2(Convert.FromBase64String(Server_RSAPublicKey));

        private readonly JsonWebToken    _token;
        private readonly Guid            _id;
        private readonly Guid            _productID;
        private readonly string          _productName;
        private readonly LicenseType     _type;
        private readonly Dictionary<Guid, LicenseFeature> _features = new Dictionary<Guid, LicenseFeature>();
        private readonly string          _secret;
        private readonly DateTime?       _licenseExpires;
        private readonly DateTime        _issuedAt;
        private readonly DateTime        _expires;
        private readonly string          _name;
        private readonly string          _nonce;
        private readonly IPAddress       _ip;
        private readonly IReadOnlyDictionary<string, object> _data;

        public Guid LicenseID                                => _id;
        public Guid ProductID                                => _productID;
        public string ProductName                            => _productName;
        public LicenseType Type                              => _type;
        public string Secret                                 => _secret;
        public DateTime? LicenseExpires                      => _licenseExpires;
        public DateTime IssuedAt                             => _issuedAt;
        public DateTime Expires                              => _expires;
        public string Name                                   => _name;
        public string Nonce                                  => _nonce;
        public IPAddress IP                                  => _ip;
        public IReadOnlyDictionary<string, object> Data      => _data;

        /// <summary>
        /// Only calendar dates in UTC are compared, so a token issued on any earlier day counts as
        /// expired even when Expires lies in the future.
        /// </summary>
        public bool Expired => IssuedAt.Date < DateTime.UtcNow.Date || Expires.Date < DateTime.UtcNow.Date;
        public IEnumerable<LicenseFeature> Features => _features.Values;

        internal AccessToken(JsonWebToken token) : base()
        {
            // Only token version 0 is accepted; any other version stops construction before any
            // field is read.
            if (Convert.ToInt32(token.Claims[jwt_access_token_version]) != 0)
                throw new InvalidDataException(unknown_access_token_version);

            // Guid.Parse throws on a missing or malformed id, and Parse wraps that failure as a
            // LicenseException.
            _id            = Guid.Parse(token.Claims[jwt_access_token_id]?.ToString());
            _productID     = Guid.Parse(token.Claims[jwt_access_token_product_id]?.ToString());
            _productName   = token.Claims[jwt_access_token_product_name]?.ToString();


            // If the type claim does not name a LicenseType member, _type keeps the enum's default
            // value.
            LicenseType lt;
            if (Enum.TryParse(token.Claims[jwt_access_token_license_type]?.ToString(), out lt))
                _type = lt;

            object o;
            DateTime dt;
            IPAddress ip;
            // The features claim is optional, and entries that are not string-keyed dictionaries
            // with a string Guid id are skipped without error.
            if (token.Claims.TryGetValue(jwt_access_token_features, out o) && o is System.Collections.Generic.IEnumerable<object>)
                foreach (object lf in (System.Collections.Generic.IEnumerable<object>)o)
                {
                    Dictionary<string, object> d;
                    Guid id;
                    if ((d = lf as Dictionary<string, object>) != null && d.TryGetValue(jwt_access_token_feature_id, out o) && o is string && Guid.TryParse(o.ToString(), out id))
                    {
                        DateTime feDate;
                        // A feature's expiry is cut to its date part, while an absent or
                        // unparsable expiry creates a feature with no end date.
                        if (d.TryGetValue(jwt_access_token_feature_expires, out o) && o is string && System.DateTime.TryParse((string)o, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out feDate))
                            _features.Add(id, new LicenseFeature(id, feDate.Date));
                        else
                            _features.Add(id, new LicenseFeature(id));
                    }
                }

            _secret        = token.Claims[jwt_access_token_secret]?.ToString();

            // This is read from the top-level claims, and if it is absent or unparsable
            // LicenseExpires stays null.
            if (token.Claims.TryGetValue(jwt_access_token_feature_expires, out o) && o is string && DateTime.TryParse(o.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out dt))
                _licenseExpires = dt;

            // Both timestamps are required; DateTime.Parse throws if either is missing or
            // unreadable, and AdjustToUniversal yields UTC values.
            _issuedAt      = DateTime.Parse(token.Claims[jwt_token_issued_at].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            _expires       = DateTime.Parse(token.Claims[jwt_token_expires].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);

            if (token.Claims.TryGetValue(jwt_access_token_nonce, out o) && o is string)
                _nonce = o.ToString();
            if (token.Claims.TryGetValue(jwt_access_token_name, out o) && o is string)
                _name = o.ToString();
            if (token.Claims.TryGetValue(jwt_access_token_ip, out o) && o is string && IPAddress.TryParse(o.ToString(), out ip))
                _ip = ip;

            // Data exposes every claim, including those already mapped above.
            _data      = token.Claims;
            _token     = token;
        }


        public static AccessToken Parse(string data)
        {
            try
            {
                using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider())
                {
                    // ExportParameters(false) copies only the public modulus and exponent from the
                    // certificate.
                    RSA.ImportParameters((PublicKey.PublicKey.Key as RSACryptoServiceProvider).ExportParameters(false));
                    return new AccessToken(JsonWebToken.Parse(RSA, data));
                }
            }
            catch (Exception ex)
            {
                // Callers only need to catch LicenseException, because any other failure is
                // rewrapped with the verification_failed message and the original error text.
                if (ex is LicenseException)
                    throw;
                else
                    throw new LicenseException(verification_failed, ex.Message);
            }
        }

        public bool HasFeature(Guid id)
        {
            LicenseFeature feature;
            if (_features.TryGetValue(id, out feature))
                return feature.Expires == null || feature.Expires > DateTime.UtcNow.Date;

            // Ids that are not in the token are treated as not granted.
            return false;
        }
    }
}
