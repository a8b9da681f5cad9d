/*
 * Holds one zone's license and decides which REST requests it permits. Load reads a license blob
 * (marker, masked length, salt, AES-CBC ciphertext, RSA signature), checks the signature against
 * the embedded certificate, adds features that older licenses lack, and builds an instance. The
 * constructor's Initialize checks the license against the zone's system, zone id and virtual host,
 * then sets state, over-usage mode and billable counts. Refresh runs Verify at most once per UTC
 * day; Verify rebuilds the feature table under stateLock, writes one filter clause per missing
 * feature, compiles it and clears the cache that Match fills lazily. CreateRequest and
 * GetAccessToken are the outgoing side, signing with the zone key pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.BLL {

    /// <summary>
    /// Instances come only from Load. Until Refresh has run Verify once, requests are judged by the
    /// fallback filter, not by the license's features.
    /// </summary>
    [RestResource]
    public class GaldezoLicense {

        /// <summary>
        /// Licenses whose created time is before this cutoff get extra child features added in
        /// Load.
        /// </summary>
        private static readonly DateTime featureSet1 = new DateTime(2020, 2, 25, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Second cutoff for Load. A license created before both cutoffs passes through both
        /// backfill steps, this one last.
        /// </summary>
        private static readonly DateTime featureSet2 = new DateTime(2021, 4, 16, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Base address for Request; each call joins its relative path onto it with new Uri(base,
        /// path).
        /// </summary>
        internal static Uri ServiceURI { get; } = new Uri(dm.eso("Kf95WWSbKTKGjsWB2/Ql4e9fOj/xQSK/6UMh+im94MyD2NBFti3aTUSiVxU2ZGCZ"));

        /// <summary>
        /// Fallback filter. It is compiled's initial value, is used for every state other than
        /// Active or OverUsage, and replaces any filter that fails to compile in Verify.
        /// </summary>
        private static readonly RestEntryFilter inactiveFilter = new RestEntryFilter(Database.Model, dm.esd(""));
        /// <summary>
        /// Passphrase for Rfc2898DeriveBytes. CreateRequest and Load both use it, so requests and
        /// licenses share one key-derivation input and differ only by salt.
        /// </summary>
        private static readonly byte[] key = Encoding.ASCII.GetBytes(dm.esd(""));
        /// <summary>
        /// Only its public key is used, in Load, to check the RSA/SHA-256 signature over the
        /// decrypted license JSON.
        /// </summary>
        private static readonly X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(dm.esd("")));

        /// <summary>
        /// JSON body that CreateRequest encrypts and signs. Every field is required and uses a
        /// one-letter name.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        private class LicenseRequest {
            [JsonProperty(Name = "s", Required = true)]
            public Guid systemId;
            [JsonProperty(Name = "z", Required = true)]
            public Guid zoneId;
            [JsonProperty(Name = "h", Required = true)]
            public string virtualHost;
            [JsonProperty(Name = "i", Required = true)]
            public string secret;
            [JsonProperty(Name = "v", Required = true)]
            public Version version;
            [JsonProperty(Name = "d", Required = true)]
            public DateTime requestedAt;
        }
  
        /// <summary>
        /// One licensed feature. A null expires is left out of the JSON and means the feature never
        /// drops; otherwise it drops from the start of its expiry day.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        private class LicenseFeature {
            [JsonProperty(Name = "expires", Ignore = IgnoreCondition.IfDefaultValue)]
            public DateTime? expires;
            [JsonProperty(Name = "id", Required = true)]
            public Guid id = Guid.Empty;
        }

        /// <summary>
        /// Decrypted license body that Load parses. Properties that are null or default are omitted
        /// when the body is written.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        private class LicenseData {
            [JsonProperty(Name = "s", Ignore = IgnoreCondition.IfDefaultValue)]
            public Guid? systemId;
            [JsonProperty(Name = "z", Ignore = IgnoreCondition.IfDefaultValue)]
            public Guid? zoneId;
            [JsonProperty(Name = "t", Ignore = IgnoreCondition.IfDefaultValue)]
            public string title;
            [JsonProperty(Name = "h", Ignore = IgnoreCondition.IfDefaultValue)]
            public string virtualHost;
            [JsonProperty(Name = "r", Ignore = IgnoreCondition.IfDefaultValue)]
            public string secret;
            [JsonProperty(Name = "y", Ignore = IgnoreCondition.IfDefaultValue)]
            public string type;
            [JsonProperty(Name = "pt", Ignore = IgnoreCondition.IfDefaultValue)]
            public string purchasedType;
            /// <summary>
            /// Compared with BillableCount to set the OverUsage state, and reported through
            /// PurchasedCount only in the Informational or Prompt modes.
            /// </summary>
            [JsonProperty(Name = "pc")]
            public int purchasedCount;
            /// <summary>
            /// Upper bound on accounts (users or devices) removed from the billable total, counted
            /// on top of the local-user exclusion.
            /// </summary>
            [JsonProperty(Name = "ec")]
            public int excludeCount;
            /// <summary>
            /// Starts at 1. Initialize caps it at the zone's local user count before adding it to
            /// the excluded total.
            /// </summary>
            [JsonProperty(Name = "elc")]
            public int excludeLocalCount = 1;
            /// <summary>
            /// Banded in Initialize: 0–24 Disabled, 25–49 Allow, 50–74 Informational, 75 and up
            /// Prompt. A value of 100 or more also lets the OverUsage state be set.
            /// </summary>
            [JsonProperty(Name = "o")]
            public int overUsage;
            /// <summary>
            /// Compared by date only, and the expiry day itself still counts as valid in both
            /// Initialize and Verify.
            /// </summary>
            [JsonProperty(Name = "e", Ignore = IgnoreCondition.IfDefaultValue)]
            public DateTime? expires;
            [JsonProperty(Name = "i", Required = true)]
            public Guid licenseId = Guid.Empty;
            [JsonProperty(Name = "c", Required = true)]
            public DateTime created = DateTime.MinValue;
            [JsonProperty(Name = "f", Required = true)]
            public List<LicenseFeature> features;
        }

        /// <summary>
        /// Body sent to the token endpoint. The response field carries a base64 signature made with
        /// the zone key pair.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        private class TokenRequest {
            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            internal string state;
            [JsonProperty(Required = true)]
            internal Guid licenseId;
            [JsonProperty(Required = true)]
            internal Guid resourceId;
            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            internal string response;
        }

        /// <summary>
        /// A code of 2003 starts the challenge loop in GetAccessToken. Any other code is thrown
        /// back with its message.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        private class TokenResponseFault {
            [JsonProperty]
            public int code;
            [JsonProperty]
            public string message;
        }

        /// <summary>
        /// A null fault means success; on a 2003 fault, state and challenge must be echoed back in
        /// the next request.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        private class TokenResponse {
            [JsonProperty]
            internal TokenResponseFault fault;
            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            internal string state;
            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            internal string challenge;
            [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
            internal string token;
        }

        /// <summary>
        /// Zone key pair. It signs the license id on the first token request and each server
        /// challenge after that.
        /// </summary>
        private readonly ZoneKeyPair secret;
        private readonly LicenseData license;
        /// <summary>
        /// Always replaced by a new dictionary, never changed in place, so Features and HasFeature
        /// see either the old table or the new one.
        /// </summary>
        private Dictionary<Guid, GaldezoLicenseFeature> features;
        /// <summary>
        /// Set by Initialize, then changed by Verify. OverUsage is set only at construction and
        /// from then on is treated like Active.
        /// </summary>
        private GaldezoLicenseState state;
        /// <summary>
        /// Stays Allow when there is no license, when the license is bound elsewhere (Invalid), or
        /// when overUsage is negative, because the banding is skipped in those cases.
        /// </summary>
        private GaldezoLicenseOverUsage overUsage = GaldezoLicenseOverUsage.Allow;
        /// <summary>
        /// MinValue differs from every real date, so the first Refresh always reaches Verify.
        /// </summary>
        private DateTime lastCheck = DateTime.MinValue;
        /// <summary>
        /// Guards Verify and the cache fill in Match. Both write compiled and optimized.
        /// </summary>
        private readonly Object stateLock = new Object();
        /// <summary>
        /// Written by Verify. Match reads it as the base for every per-type optimization.
        /// </summary>
        private RestEntryFilter compiled = inactiveFilter;
        /// <summary>
        /// Copy-on-write cache keyed by request type id. Readers use it without the lock; writers
        /// build a copy under stateLock and swap it in, and volatile makes the swap visible.
        /// </summary>
        private volatile Dictionary<string, RestEntryFilter> optimized = new Dictionary<string, RestEntryFilter>();

        internal Guid? ID => license?.licenseId;
        [RestProperty]
        public string Name => license?.title;
        [RestProperty]
        public DateTime? Expires => license?.expires;
        [RestProperty]
        public string VirtualHost => license?.virtualHost;
        /// <summary>
        /// Falls back to a fixed value when there is no license or the license has no type.
        /// </summary>
        [RestProperty]
        public string Type => license?.type ?? dm.esd("og==");
        /// <summary>
        /// Reads 0 unless the mode is Informational or Prompt. For example, overUsage 30 gives
        /// Allow, so a license with purchasedCount 50 still reports 0.
        /// </summary>
        [RestProperty]
        public int PurchasedCount => OverUsage < GaldezoLicenseOverUsage.Informational ? 0 : license?.purchasedCount ?? 0;
        [RestProperty]
        public string PurchasedType => license?.purchasedType;
        /// <summary>
        /// Set only in Initialize, so it reflects billing info at load time and not at later
        /// Refresh calls.
        /// </summary>
        [RestProperty]
        public int BillableCount { get; private set; }
        [RestProperty]
        public int ExcludedCount { get; private set; }
        [RestProperty]
        public DateTime? BillableRefreshedAt { get; private set; }
        [RestProperty]
        public GaldezoLicenseOverUsage OverUsage => overUsage;
        /// <summary>
        /// Enumerates whichever table is current. A Verify running during enumeration swaps the
        /// field but does not change the dictionary being read.
        /// </summary>
        [RestProperty]
        public IEnumerable<GaldezoLicenseFeature> Features => features.Values;
        [RestProperty]
        public GaldezoLicenseState State => state;

        /// <summary>
        /// license must be assigned before Initialize, which reads it throughout. A null license
        /// yields state None.
        /// </summary>
        private GaldezoLicense(Zone zone, LicenseData license) {
            this.license = license;
            this.secret = zone.KeyPair;
            Initialize(zone);
        }

        /// <summary>
        /// Works in a fixed order: binding checks give Invalid; date checks give Expired or Active
        /// with a filtered feature table; then the over-usage band; then billable counts, which can
        /// raise the state to OverUsage.
        /// </summary>
        private void Initialize(Zone zone) {

            var featureTable = new Dictionary<Guid, GaldezoLicenseFeature>(16);

            if (license != null) {
                // Any id bound in the license must match: systemId is checked against the parent
                // System's ID and zoneId against the zone's ID. An absent id means no constraint.
                if (license.systemId != null && !license.systemId.Equals((zone.Parent as System).ID)) {
                    this.state = GaldezoLicenseState.Invalid;
                }
                else if (license.zoneId != null && !license.zoneId.Equals(zone.ID)) {
                    this.state = GaldezoLicenseState.Invalid;
                }
                else if (license.virtualHost != null && license.virtualHost.StartsWith(dm.esd("ow==")) && !zone.VirtualHost.EndsWith(license.virtualHost.Substring(1), StringComparison.OrdinalIgnoreCase) ||
                         license.virtualHost != null && license.virtualHost.StartsWith(dm.esd("ow==")) == false && !zone.VirtualHost.Equals(license.virtualHost, StringComparison.OrdinalIgnoreCase)) {
                    // When the license host begins with the prefix value, its first character is
                    // dropped and the zone host must end with the rest. Otherwise the two hosts
                    // must be equal. Both comparisons ignore case.
                    this.state = GaldezoLicenseState.Invalid;
                }
                else {
                    // Compares whole UTC days. For a license created on day 1 and expiring on day
                    // 10, days 1 to 10 give Active and day 11 gives Expired.
                    var utcNow = DateTime.UtcNow.Date;

                    if (utcNow < license.created.Date || utcNow > license.expires.Value.Date) {
                        this.state = GaldezoLicenseState.Expired;
                    }
                    else {
                        // Features are checked with >=, so a feature expiring on day 10 is already
                        // gone on day 10, while the license is still valid that day. Ids must be
                        // unique because Dictionary.Add throws on a repeat.
                        foreach (var feature in license.features) {
                            if (feature.expires != null && utcNow >= feature.expires.Value.Date) {
                                continue;
                            }

                            featureTable.Add(feature.id, new GaldezoLicenseFeature(feature.id));
                        }

                        this.state = GaldezoLicenseState.Active;
                    }

                    // Runs for Expired as well as Active licenses, so an expired license still
                    // sets the billing mode.
                    if (license.overUsage >= 0 && license.overUsage < 25) {
                        this.overUsage = GaldezoLicenseOverUsage.Disabled;
                    }
                    else if (license.overUsage >= 25 && license.overUsage < 50) {
                        this.overUsage = GaldezoLicenseOverUsage.Allow;
                    }
                    else if (license.overUsage >= 50 && license.overUsage < 75) {
                        this.overUsage = GaldezoLicenseOverUsage.Informational;
                    }
                    else if (license.overUsage >= 75) {
                        this.overUsage = GaldezoLicenseOverUsage.Prompt;
                    }
                }
            }
            else {
                this.state = GaldezoLicenseState.None;
            }

            // Invalid, Expired and None all leave this table empty, so HasFeature is false for
            // every id until Verify produces something else.
            this.features = featureTable;

            // Without billing info, both counts stay 0 and BillableRefreshedAt stays null.
            if (zone.BillableInfo_ != null) {

                // Disabled bills nothing, whatever the type. ExcludedCount stays 0.
                if (this.overUsage == GaldezoLicenseOverUsage.Disabled) {
                    this.BillableCount = 0;
                }
                else if (this.license?.purchasedType == null) {

                    // User-based counting. Example: 20 users, 3 local, excludeLocalCount 1,
                    // excludeCount 5 gives a local exclusion of min(3,1)=1, ExcludedCount
                    // min(19,5)+1=6 and BillableCount 14. Without a license, all users are
                    // billable.
                    if (license != null) {

                        var excludeLocalCount = Math.Min(zone.BillableInfo_.localUsers, license.excludeLocalCount);

                        this.ExcludedCount = license == null ? 0 : Math.Min(zone.BillableInfo_.users - excludeLocalCount, license.excludeCount) + excludeLocalCount;
                    }

                    this.BillableCount = zone.BillableInfo_.users - this.ExcludedCount;
                }
                else if (string.Equals(license.purchasedType, dm.esg("AQEBAVNBTUxfVVNFUnwC"), StringComparison.OrdinalIgnoreCase) || string.Equals(license.purchasedType, dm.esg("AQEBAVNEQSv2dOOpb1HBcOcX"), StringComparison.OrdinalIgnoreCase)) {

                    // Uses the same user formula as the untyped case above, for the two purchased
                    // types matched here.
                    var excludeLocalCount = Math.Min(zone.BillableInfo_.localUsers, license.excludeLocalCount);

                    this.ExcludedCount = Math.Min(zone.BillableInfo_.users - excludeLocalCount, license.excludeCount) + excludeLocalCount;
                    this.BillableCount = zone.BillableInfo_.users - this.ExcludedCount;
                }
                else if (string.Equals(license.purchasedType, dm.esg("AQEBAVNERVZJQ0VTAv5q"), StringComparison.OrdinalIgnoreCase)) {
                    this.ExcludedCount = Math.Min(zone.BillableInfo_.devices, license.excludeCount);
                    this.BillableCount = zone.BillableInfo_.devices - this.ExcludedCount;
                }
                else {
                    // Unknown purchased types bill nothing and keep ExcludedCount at 0.
                    this.BillableCount = 0;
                }

                this.BillableRefreshedAt = zone.BillableInfo_.refreshedAt;

                // Only overUsage of 100 or more enables this check, and that band is Prompt, so
                // PurchasedCount is the real count here. Example: purchased 10 and billable 12
                // gives OverUsage. This assignment replaces whatever state was set above.
                if (this.license?.overUsage >= 100 && this.BillableCount > this.PurchasedCount) {
                    this.state = GaldezoLicenseState.OverUsage;
                }
            }
        }

        /// <summary>
        /// Example flow: the first request signs the license id bytes. A 2003 fault starts up to
        /// four one-second-spaced retries, each signing the server's latest challenge and echoing
        /// its state. Any other fault code throws. A response without a token ends in the exception
        /// below.
        /// </summary>
        internal string GetAccessToken(Guid resourceId) {
            if (license == null) {
                // Without a license there is no id to sign, so the call fails before any network
                // request.
                throw new RestBadRequestException(dm.esd("Mdy1Gu9yqunTqz1GkFqoprWGG/03y/xqybvrfjo2VQ=="));
            }

            var tokenResponse = Request<TokenResponse>(dm.esd("Jk5HLTx3ZmI8HBQcbETdZM=="), new TokenRequest() { licenseId = license.licenseId, resourceId = resourceId, state = null, response = Convert.ToBase64String(secret.Sign(license.licenseId.ToByteArray())) });

            if (tokenResponse.fault != null) {

                if (tokenResponse.fault.code == 2003) {

                    // Four 2003 replies in a row end the loop with the fault still set, and the
                    // call ends at the token check below. Sleeping alone adds about four seconds
                    // before any request time.
                    for (var i = 0; i < 4; i++) {
                        Thread.Sleep(1000);

                        tokenResponse = Request<TokenResponse>(dm.esd("Jk5HLTx3ZmI8HBQcbETdZM=="), new TokenRequest() { licenseId = license.licenseId, resourceId = resourceId, state = tokenResponse.state, response = Convert.ToBase64String(secret.Sign(Convert.FromBase64String(tokenResponse.challenge))) });

                        if (tokenResponse.fault == null) {
                            break;
                        }

                        if (tokenResponse.fault.code != 2003) {
                            throw new RestBadRequestException(tokenResponse.fault.code.ToString() + dm.esd("3TwOd4hmo4XQ45gbYAZ+cSiIcqkXWS2KYRBZpP6Wt9I=") + tokenResponse.fault.message);
                        }
                    }
                }
                else {
                    throw new RestBadRequestException(tokenResponse.fault.code.ToString() + dm.esd("3TwOd4hmo4XQ45gbYAZ+cSiIcqkXWS2KYRBZpP6Wt9I=") + tokenResponse.fault.message);
                }
            }

            if (tokenResponse.token == null) {
                throw new RestBadRequestException(dm.esd("rJkV5dvIzf+xA2yeRue/a+CIFTdLMUXIH7IRutd28Ho="));
            }

            return tokenResponse.token;
        }

        /// <summary>
        /// Sends input as a JSON body and reads a JSON reply. The timeout is 10 seconds, gzip
        /// replies are decompressed, and up to five redirects are followed. A success status other
        /// than 200 returns null, while error statuses surface from GetResponse as a WebException.
        /// </summary>
        private T Request<T>(string path, object input) where T : class {
            var request = WebRequest.Create(new Uri(ServiceURI, path)) as HttpWebRequest;

            request.Method = dm.esd("ow==");
            request.Timeout = 10000;
            request.Accept = dm.esd("MtsNgj4D3oOLwCmBWE2QWw==");
            request.ContentType = dm.esd("FWUeL+uO+X89ASpl+Ctuqw==");
            request.AllowAutoRedirect = true;
            request.AutomaticDecompression = DecompressionMethods.GZip;
            request.MaximumAutomaticRedirections = 5;

            using (var requestStream = request.GetRequestStream()) {
                JsonSerializer.ToStream(input, requestStream);
            }

            var response = request.GetResponse() as HttpWebResponse;

            if (response.StatusCode != HttpStatusCode.OK) {
                return default(T);
            }

            using (var responseStream = response.GetResponseStream()) {
                return JsonSerializer.FromStream<T>(responseStream);
            }
        }

        /// <summary>
        /// Cheap unlocked check. Calls on the same UTC day return at once, and Verify checks the
        /// date again under the lock so concurrent callers on a new day run only one pass.
        /// </summary>
        public void Refresh() {

            var utcNow = DateTime.UtcNow.Date;

            if (utcNow == this.lastCheck) {
                return;
            }

            Verify(utcNow);
        }

        /// <summary>
        /// Under stateLock, rebuilds the feature table and a filter expression with one clause for
        /// each missing feature, then compiles it. Every clause after the first is preceded by the
        /// same separator, so the order of checks changes the text but not which clauses appear.
        /// </summary>
        private void Verify(DateTime current) {

            lock (this.stateLock) {

                if (current == this.lastCheck) {
                    return;
                }

                var features = new Dictionary<Guid, GaldezoLicenseFeature>(16);
                // Starts from the current state. Only None and Expired are set here, so other
                // states, Invalid included, carry over unchanged.
                var licenseState = this.state;

                if (this.license == null) {
                    licenseState = GaldezoLicenseState.None;
                }
                else if (current < license.created.Date || current > license.expires.Value.Date) {
                    licenseState = GaldezoLicenseState.Expired;
                }
                else if (licenseState == GaldezoLicenseState.Active || licenseState == GaldezoLicenseState.OverUsage) {

                    foreach (var feature in license.features) {
                        if (feature.expires != null && current >= feature.expires.Value.Date) {
                            continue;
                        }

                        features.Add(feature.id, new GaldezoLicenseFeature(feature.id));
                    }
                }

                // Published before the filter is compiled, so HasFeature may see the new table
                // while Match still uses the old filter until the swap below.
                this.features = features;

                var requestBuilder = new StringBuilder(4096);

                if (features.ContainsKey(GaldezoLicenseConstants.SystemFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqE8vrtLzV7UyG9/OoJb9hcVmtI35iyO/u8i3zq1XpWZufjMsbu8dKtAfLZYi6xws+A4V53Pn6YtHAPuyCLCIHgc="));
                }

                if (features.ContainsKey(GaldezoLicenseConstants.ServersFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqLmYTOOhnI8hVvjOJBf5hhaLdYkuyyhn5o/YJ3fp7BYoU8dxyMCNTf9pvsacSLbEXw=="));
                }

                if (features.ContainsKey(GaldezoLicenseConstants.AgentsFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqCfimFMSGwDHrijevJDoGtHWrysnns5NTEbg/tUZlW47W4P8MVzmzHbtGKb+iX7OAg=="));
                }

                if (features.ContainsKey(GaldezoLicenseConstants.ClientsFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqCf2OLKKAIVYgkqDVxYwicepQSCMqW1vYaapyx3YyyVxrQ=="));
                }

                // A single clause covers two features, and it is added when either one is missing.
                if (features.ContainsKey(GaldezoLicenseConstants.AdminFeatureID) == false
                 || features.ContainsKey(GaldezoLicenseConstants.RoadsideFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqCfudboSFy2GrfYYSZf2R+rsGErHu2RT27B2MshoZaZ6itU7bGA6IeAI6dX3Lz/1OQ=="));
                }

                if (features.ContainsKey(GaldezoLicenseConstants.RepairCenterLinkFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqDLRbGItL3klaSLuaRzxHRw="));
                }

                if (features.ContainsKey(GaldezoLicenseConstants.StatusPortalFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqJ5B2hQ3fyplQ/3zPDuiTvI="));
                }

                // Child clauses for AgentFile are written only when AgentFile itself is present.
                // When it is absent, the one clause above covers the whole group.
                if (features.ContainsKey(GaldezoLicenseConstants.AgentFileFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqD96E369y/nlLHYkKi2JWEY="));
                }
                else {

                    if (features.ContainsKey(GaldezoLicenseConstants.ClientLinkFeatureID) == false) {
                        if (requestBuilder.Length > 0) {
                            requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                        }
                        requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqBwHIwBFrKnE7h706GRcJ+Q="));
                    }

                    // Either repository feature is enough; the clause is added only when both are
                    // missing.
                    if (features.ContainsKey(GaldezoLicenseConstants.AgentFileRepositoryFeatureID) == false
                    && features.ContainsKey(GaldezoLicenseConstants.AgentFileHttpRepositoryFeatureID) == false) {
                        if (requestBuilder.Length > 0) {
                            requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                        }
                        requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqOcgtQZvj8MQY3iJ7LLDLFCGJ17wuBuPbKArKgfGJZ8Bjw=="));
                    }

                    if (features.ContainsKey(GaldezoLicenseConstants.AgentFileProxyFeatureID) == false) {
                        if (requestBuilder.Length > 0) {
                            requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                        }
                        requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqOczTa84Ik8VM6SZRc3KPoX2zXXeD/eerAECFVqVgnV6lQ=="));
                    }

                    if (features.ContainsKey(GaldezoLicenseConstants.AgentFileCachingFeatureID) == false) {
                        if (requestBuilder.Length > 0) {
                            requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                        }
                        requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqEFJ0rFKlLSuS3hefd/1OkA="));
                    }

                    if (features.ContainsKey(GaldezoLicenseConstants.AgentFileDiffFeatureID) == false) {
                        if (requestBuilder.Length > 0) {
                            requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                        }
                        requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqIeDsVvc1KNPemgexKF8f2M="));
                    }

                    if (features.ContainsKey(GaldezoLicenseConstants.AgentUpdateFeatureID) == false) {
                        if (requestBuilder.Length > 0) {
                            requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                        }
                        requestBuilder.Append(dm.esd(""));
                    }

                    if (features.ContainsKey(GaldezoLicenseConstants.AgentRemoveFeatureID) == false) {
                        if (requestBuilder.Length > 0) {
                            requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                        }
                        requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqEO34cmvjhzborz9/6cyArY="));
                    }

                    if (features.ContainsKey(GaldezoLicenseConstants.DevicesFeatureID) == false) {
                        if (requestBuilder.Length > 0) {
                            requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                        }
                        requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqE0iJBkCWasQ/MWOeH+KaFY="));
                    }
                }

                if (features.ContainsKey(GaldezoLicenseConstants.IspLinkFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqH8y9nVPwyZxOnvYo2TpVRc="));
                }

                // One clause covers both features and is added when either is missing.
                if (features.ContainsKey(GaldezoLicenseConstants.MsiProviderFeatureID) == false
                 || features.ContainsKey(GaldezoLicenseConstants.FileBeatFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqIGd75MLA/VFSdSjj9cDt6k="));
                }

                if (features.ContainsKey(GaldezoLicenseConstants.RoadsideFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd(""));
                }

                if (features.ContainsKey(GaldezoLicenseConstants.GaldezoLinkFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqMSi6Yzvgcysih8+z0KVMLM="));
                }

                if (features.ContainsKey(GaldezoLicenseConstants.PortalCustomizeFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqJFAWWorX08/pKL6FThGCQw="));
                }

                // Same parent and child layout: the three clauses in the else branch are checked
                // only when AgentFileBeating is licensed.
                if (features.ContainsKey(GaldezoLicenseConstants.AgentFileBeatingFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqBo2A13p3O8n/xDM3z6Isvo="));
                }
                else {

                    if (features.ContainsKey(GaldezoLicenseConstants.AgentFileTypesFeatureID) == false) {
                        if (requestBuilder.Length > 0) {
                            requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                        }
                        requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqK6W5K88VHhW5KyTGj0cHbaThtXReTGlys3ebx7473H8L4yPSpziGsGmXRGbw4BVzw=="));
                    }

                    if (features.ContainsKey(GaldezoLicenseConstants.AgentFileFloodingFeatureID) == false) {
                        if (requestBuilder.Length > 0) {
                            requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                        }
                        requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqM97hMUg+wn1nH3vdrRU31tlQEKwfX5rt04x8GaaEU1vpw=="));
                    }

                    // Either torrenting feature is enough, so the clause needs both to be absent.
                    if (features.ContainsKey(GaldezoLicenseConstants.AgentFileTorrenting2FeatureID) == false
                     && features.ContainsKey(GaldezoLicenseConstants.AgentFileTorrentingFeatureID) == false) {
                        if (requestBuilder.Length > 0) {
                            requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                        }
                        requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqKIEg4iFq3Z95N2nEPFx09MvXta47dgW6VD6uwJeafI3FQ=="));
                    }
                }

                // When Ui is missing, one clause replaces the two sub-feature clauses.
                if (features.ContainsKey(GaldezoLicenseConstants.UiFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqN6OhQf8s09wTUmyqHGHYAI="));
                }
                else {

                    if (features.ContainsKey(GaldezoLicenseConstants.UiMultiLanguageFeatureID) == false) {
                        if (requestBuilder.Length > 0) {
                            requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                        }
                        requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqBaDFLi1ZSlN7i7+Lvsaw/3jnBK0d5BFl+5rr83HkKs4Sw=="));
                    }

                    if (features.ContainsKey(GaldezoLicenseConstants.UiExtendedThemesFeatureID) == false) {
                        if (requestBuilder.Length > 0) {
                            requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                        }
                        requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqGCT.xZIy5mv7KtOWFspB6yU="));
                    }
                }

                if (features.ContainsKey(GaldezoLicenseConstants.UiCompletionDialogFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqP+wiuGXHcd7gyDyHAU632BsuCMbOxugsOb0OdCXKGj6Qw=="));
                }

                // Notifier icon and Notifier2 are checked only when the notifier itself is
                // licensed.
                if (features.ContainsKey(GaldezoLicenseConstants.AgentNotifierFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqHa91i29LOT4Do+9oIA4r2w="));
                }
                else {

                    if (features.ContainsKey(GaldezoLicenseConstants.AgentNotifierIconFeatureID) == false) {
                        if (requestBuilder.Length > 0) {
                            requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                        }
                        requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqJ180KIUfF5wIZ0Oc64cshuhUPn+OUGRUKaSPE7CbYLavg=="));
                    }

                    if (features.ContainsKey(GaldezoLicenseConstants.AgentNotifier2FeatureID) == false) {
                        if (requestBuilder.Length > 0) {
                            requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                        }
                        requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqB5H/JZRLBY4R9wbriQgadU="));
                    }
                }

                // The Mst clause is reached only when FileBeat is present but its Mst child is
                // not.
                if (features.ContainsKey(GaldezoLicenseConstants.FileBeatFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqDxhRGdk6ooQBvpz6nJqnTM="));
                }
                else if (features.ContainsKey(GaldezoLicenseConstants.MstFileBeatFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqGZxwToU06Bfj2EbUAS8D5c="));
                }

                // Added when either ZoneData or AgentFile is missing.
                if (features.ContainsKey(GaldezoLicenseConstants.ZoneDataFeatureID) == false
                 || features.ContainsKey(GaldezoLicenseConstants.AgentFileFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqJFtUXSbVnlniZIkCd9veWs="));
                }

                if (features.ContainsKey(GaldezoLicenseConstants.ProvisionCenterFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqG2HJiicVY+FUHOdN2FeO94="));
                }

                // Completion dialog and postpone clauses depend on AgentMessage being licensed.
                if (features.ContainsKey(GaldezoLicenseConstants.AgentMessageFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqJ7yKjf1SPMKvUBDBzGk9wU="));
                }
                else {

                    if (features.ContainsKey(GaldezoLicenseConstants.AgentMessageCompletionDialogFeatureID) == false) {
                        if (requestBuilder.Length > 0) {
                            requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                        }
                        requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqDvaN/shVY2ayNKyqhJ5Bs6onDHYkHqZEtkaxwqZER1lFw=="));
                    }

                    if (features.ContainsKey(GaldezoLicenseConstants.AgentMessagePostponeFeatureID) == false) {
                        if (requestBuilder.Length > 0) {
                            requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                        }
                        requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqA24I2gVdlAqHfkfbXb70NnkYFxGeWsXcyWHLpmVV8Q2Kg=="));
                    }
                }

                if (features.ContainsKey(GaldezoLicenseConstants.VirtualHostFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqLryEWskN9ysBNqWElvKdnI="));
                }

                if (features.ContainsKey(GaldezoLicenseConstants.LosFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqBAc+UIrxxfZFrAyvj9CZb8="));
                }

                if (features.ContainsKey(GaldezoLicenseConstants.TmbFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqG5reX/7O2AO4cNEyi8Cdag="));
                }

                if (features.ContainsKey(GaldezoLicenseConstants.IotFeatureID) == false) {
                    if (requestBuilder.Length > 0) {
                        requestBuilder.Append(dm.esd("oQO16VDid2flz3LgBY5akA=="));
                    }
                    requestBuilder.Append(dm.esd("1emXMZyddp5O6fvpBQuGqBWTe8/PxAWhSY4jOk1Gfag="));
                }

                // Stored before compiling, so a filter that fails to compile is not retried until
                // the next UTC day.
                this.lastCheck = current;
                this.state = licenseState;

                try {
                    // Only Active and OverUsage compile a filter from the clauses. When no clause
                    // was written, a fixed expression is compiled instead. Any other state, or any
                    // compile error, uses the fallback.
                    this.compiled = licenseState == GaldezoLicenseState.Active || licenseState == GaldezoLicenseState.OverUsage ? new RestEntryFilter(Database.Model, requestBuilder.Length > 0 ? requestBuilder.ToString() : dm.esd("oQO16VDid2flz3LgBY5akJPkv9k+cGWMoGyMNmk4814=")) : inactiveFilter;
                }
                catch {
                    this.compiled = inactiveFilter;
                }
                // Cached filters were derived from the previous compiled filter, so they are
                // dropped together with it.
                this.optimized = new Dictionary<string, RestEntryFilter>();
            }
        }

        /// <summary>
        /// Returns true when the request does not match the filter and false when it matches or
        /// matching throws. The per-type filter comes from the optimized cache; on a miss it is
        /// built under the lock from compiled, optimized against a sample entry made from this
        /// request's type and id.
        /// </summary>
        private bool Match(RestCustomEntry request, RestFilterFlags flags, string requestTypeId) {

            var filter = this.compiled;

            try
            {
                // TryGetValue clears filter on a miss. If the fill step throws before filter is
                // reassigned, the outer catch leaves it null, the match below throws, and the
                // result is false.
                if (!this.optimized.TryGetValue(requestTypeId, out filter)) {
                    lock (this.stateLock) {
                        if (!this.optimized.TryGetValue(requestTypeId, out filter)) {

                            request.TryGetValue(dm.esd("LeX+ZD5TrjPW7wLALL09kA=="), out var itemId);
                            request.TryGetValue(dm.esd("hM2i33cTEfD42WTyk9lihQ=="), out var weakType);

                            // The type entry's NativeType is used to create a fresh entry for the
                            // sample item handed to Optimize.
                            var requestType = (weakType as RestEntry).NativeType;
                            // Copy-on-write: the cache is copied, changed, then swapped in, so
                            // lock-free readers never see a dictionary being modified.
                            var optimizedFilters = new Dictionary<string, RestEntryFilter>(this.optimized);

                            try {
                                var item = Database.Model.CreateEntry(new Dictionary<string, object>() {
                                { dm.esd("hM2i33cTEfD42WTyk9lihQ=="), Database.Model.CreateEntry(requestType) },
                                { dm.esd("LeX+ZD5TrjPW7wLALL09kA=="), itemId.ToString() },
                            });

                                optimizedFilters[requestTypeId] = filter = this.compiled.Optimize(item);
                            }
                            catch {
                                // When optimization fails, the unoptimized filter is cached under
                                // this key, so the failure is not retried for this type.
                                optimizedFilters[requestTypeId] = filter = this.compiled;
                            }

                            this.optimized = optimizedFilters;
                        }
                    }
                }
            }
            catch { }

            try {
                return !filter.Match(request, flags);
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Builds the cache key as verb and native type joined by a dot, so verb V on type T uses
        /// key "V.T".
        /// </summary>
        internal bool OnAuthorization(RestCustomEntry request) {

            request.TryGetValue(dm.esd("CNK8nP86iBViR2xl0ZIYNg=="), out var verb);
            request.TryGetValue(dm.esd("Trx+cOqopO38exN+/hd/zQ=="), out var weakType);

            var requestType = (weakType as RestEntry).NativeType;

            return this.Match(request, RestFilterFlags.Default, $"{verb}.{requestType}");
        }

        /// <summary>
        /// For callers that already hold a type id. Any string works, but it shares the cache with
        /// the keys built from verb and type.
        /// </summary>
        internal bool OnAuthorization(RestCustomEntry request, string requestTypeId) {
            return this.Match(request, RestFilterFlags.Default, requestTypeId);
        }

        /// <summary>
        /// Same as OnAuthorization, except verb and type are read from different request keys.
        /// </summary>
        internal bool Test(RestCustomEntry request) {

            request.TryGetValue(dm.esd("cVrjPST5uUGCPcM0pT6TgQ=="), out var verb);
            request.TryGetValue(dm.esd("fiOpTheAr1RlrkgYsV+m8g=="), out var weakType);

            var requestType = (weakType as RestEntry).NativeType;

            return this.Match(request, RestFilterFlags.Default, $"{verb}.{requestType}");
        }

        internal bool Test(RestCustomEntry request, string requestTypeId) {
            return this.Match(request, RestFilterFlags.Default, requestTypeId);
        }

        /// <summary>
        /// Builds the license request as base64 text. Layout: bytes 255,251; a ushort ciphertext
        /// length XOR 54663; an 8-byte salt; the AES-256-CBC ciphertext; and the zone key pair's
        /// signature over the plain JSON. Load accepts 255,250, so a request blob is never read
        /// back as a license.
        /// </summary>
        internal static string CreateRequest(Zone zone) {
            using (var ms = new MemoryStream()) {
                using (var writer = new BinaryWriter(ms)) {

                    // Carries the zone and system ids, the virtual host, the zone's public key and
                    // the assembly version. These are what a returned license can be bound to and
                    // what Initialize later checks.
                    var token = JsonSerializer.ToBytes(new LicenseRequest() { zoneId = zone.ID, systemId = Database.System.ID, virtualHost = zone.VirtualHost, secret = Convert.ToBase64String(zone.KeyPair.PublicKey), version = typeof(GaldezoLicense).Assembly.GetName().Version, requestedAt = DateTime.UtcNow });

                    // A fresh random salt makes each request derive a different key and IV from
                    // the same passphrase.
                    var salt = new byte[8];

                    using (var rng = new RNGCryptoServiceProvider()) {
                        rng.GetBytes(salt);
                    }

                    // Key and IV both come from the passphrase and salt, through 1000 and 500
                    // PBKDF2 iterations. Load must use the same counts to decrypt.
                    var aes = new AesManaged() { Padding = PaddingMode.PKCS7, BlockSize = 128, Key = new Rfc2898DeriveBytes(key, salt, 1000).GetBytes(32), IV = new Rfc2898DeriveBytes(key, salt, 500).GetBytes(16), Mode = CipherMode.CBC };

                    byte[] tokenEncrypted;

                    using (var transformer = aes.CreateEncryptor(aes.Key, aes.IV)) {
                        tokenEncrypted = transformer.TransformFinalBlock(token, 0, token.Length);
                    }

                    var tokenVerify = zone.KeyPair.Sign(token);

                    writer.Write(new byte[] { 255, 251 });
                    // Example: 300 JSON bytes pad to 304 under PKCS7 with 16-byte blocks, and 304
                    // XOR 54663 is written as 54455, little-endian.
                    writer.Write((ushort)(tokenEncrypted.Length ^ 54663));
                    writer.Write(salt);
                    writer.Write(tokenEncrypted);
                    // The signature is written last with no length field; a reader treats every
                    // remaining byte as the signature.
                    writer.Write(tokenVerify);
                    writer.Flush();
                }

                // The base64 text goes through a regex substitution before it is returned.
                return Regex.Replace(Convert.ToBase64String(ms.ToArray()), dm.esd("YXTEzGFpE5iVFP0pC5GQ6w=="), dm.esd("0+wD4L696Ct16zpgFWXzGg=="));
            }
        }

        /// <summary>
        /// Always returns an instance. A blob that is null, too short, has a wrong marker, fails to
        /// decrypt, has a bad signature or holds bad JSON leaves data null, which Initialize turns
        /// into state None. Every such error is swallowed by the catch below.
        /// </summary>
        internal static GaldezoLicense Load(Zone zone, byte[] license) {

            LicenseData data = null;

            try {
                if (license != null && license.Length > 2 && license[0] == 255 && license[1] == 250) {

                    using (var reader = new BinaryReader(new MemoryStream(license))) {
                        byte[] tokenDecrypted = null;

                        // Skips the two marker bytes already checked above.
                        reader.ReadInt16();

                        var lengthTokenEncrypted = reader.ReadUInt16() ^ 54663;

                        // The ciphertext is only read when the blob is at least the stated length
                        // plus 10 bytes. Otherwise tokenDecrypted stays null.
                        if (reader.BaseStream.Length >= lengthTokenEncrypted + 2 + 8) {
                            var bytesSalt = reader.ReadBytes(8);
                            var tokenEncrypted = reader.ReadBytes(lengthTokenEncrypted);
                            // Everything after the ciphertext is taken as the signature.
                            var tokenVerify = reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));

                            var aes = new AesManaged() {
                                Padding = PaddingMode.PKCS7,
                                BlockSize = 128,
                                Key = new Rfc2898DeriveBytes(GaldezoLicense.key, bytesSalt, 1000).GetBytes(32),
                                IV = new Rfc2898DeriveBytes(GaldezoLicense.key, bytesSalt, 500).GetBytes(16),
                                Mode = CipherMode.CBC
                            };

                            using (var decrypter = aes)
                            using (var transformer = decrypter.CreateDecryptor(decrypter.Key, decrypter.IV)) {
                                tokenDecrypted = transformer.TransformFinalBlock(tokenEncrypted, 0, tokenEncrypted.Length);

                                // The certificate's key is copied into a new provider through its
                                // public parameters, so verification uses the public key only.
                                var cert = GaldezoLicense.certificate.PublicKey.Key as RSACryptoServiceProvider;

                                using (var verifier = new RSACryptoServiceProvider()) {
                                    verifier.ImportParameters(cert.ExportParameters(false));

                                    using (var hash = new SHA256CryptoServiceProvider()) {
                                        // Signature is checked over the decrypted JSON with
                                        // SHA-256. A mismatch discards the plaintext, and Load
                                        // ends with no license.
                                        if (!verifier.VerifyData(tokenDecrypted, hash, tokenVerify)) {
                                            tokenDecrypted = null;
                                        }
                                    }
                                }
                            }
                        }

                        data = tokenDecrypted != null ? JsonSerializer.FromBytes<LicenseData>(tokenDecrypted) : null;
                    }
                }
            }
            catch { }

            if (data != null) {

                // Upgrade 25.02.2020
                if (data.created < featureSet1) {

                    // Indexes the listed features by id so missing children can be spotted. For a
                    // repeated id, the later entry wins. Added children copy their parent's
                    // expiry, and existing ones are left alone.
                    var checkSet = new Dictionary<Guid, LicenseFeature>();

                    foreach (var feature in data.features) {
                        checkSet[feature.id] = feature;
                    }

                    // Adds the completion dialog and postpone features for licenses that already
                    // have AgentMessage.
                    if (checkSet.TryGetValue(GaldezoLicenseConstants.AgentMessageFeatureID, out var agentMessage)) {
                        if (!checkSet.ContainsKey(GaldezoLicenseConstants.AgentMessageCompletionDialogFeatureID)) {
                            data.features.Add(new LicenseFeature() { id = GaldezoLicenseConstants.AgentMessageCompletionDialogFeatureID, expires = agentMessage.expires });
                        }

                        if (!checkSet.ContainsKey(GaldezoLicenseConstants.AgentMessagePostponeFeatureID)) {
                            data.features.Add(new LicenseFeature() { id = GaldezoLicenseConstants.AgentMessagePostponeFeatureID, expires = agentMessage.expires });
                        }
                    }

                    // Adds the icon and Notifier2 features for licenses that already have
                    // AgentNotifier.
                    if (checkSet.TryGetValue(GaldezoLicenseConstants.AgentNotifierFeatureID, out var agentNotifier)) {
                        if (!checkSet.ContainsKey(GaldezoLicenseConstants.AgentNotifierIconFeatureID)) {
                            data.features.Add(new LicenseFeature() { id = GaldezoLicenseConstants.AgentNotifierIconFeatureID, expires = agentNotifier.expires });
                        }

                        if (!checkSet.ContainsKey(GaldezoLicenseConstants.AgentNotifier2FeatureID)) {
                            data.features.Add(new LicenseFeature() { id = GaldezoLicenseConstants.AgentNotifier2FeatureID, expires = agentNotifier.expires });
                        }
                    }

                    // Adds the Mst feature to FileBeat licenses, also copying its expiry.
                    if (checkSet.TryGetValue(GaldezoLicenseConstants.FileBeatFeatureID, out var fileBeat)
                    && !checkSet.ContainsKey(GaldezoLicenseConstants.MstFileBeatFeatureID)) {
                        data.features.Add(new LicenseFeature() { id = GaldezoLicenseConstants.MstFileBeatFeatureID, expires = fileBeat.expires });
                    }
                }

                // Upgrade 16.04.2021
                if (data.created < featureSet2) {

                    // Rebuilt from the list, so features added by the first backfill are seen
                    // here.
                    var checkSet = new Dictionary<Guid, LicenseFeature>();

                    foreach (var feature in data.features) {
                        checkSet[feature.id] = feature;
                    }

                    // Licenses with AgentFileBeating gain Torrenting2, Flooding and Types, each
                    // with the parent's expiry.
                    if (checkSet.TryGetValue(GaldezoLicenseConstants.AgentFileBeatingFeatureID, out var agentFileBeat)) {
                        if (!checkSet.ContainsKey(GaldezoLicenseConstants.AgentFileTorrenting2FeatureID)) {
                            data.features.Add(new LicenseFeature() { id = GaldezoLicenseConstants.AgentFileTorrenting2FeatureID, expires = agentFileBeat.expires });
                        }

                        if (!checkSet.ContainsKey(GaldezoLicenseConstants.AgentFileFloodingFeatureID)) {
                            data.features.Add(new LicenseFeature() { id = GaldezoLicenseConstants.AgentFileFloodingFeatureID, expires = agentFileBeat.expires });
                        }

                        if (!checkSet.ContainsKey(GaldezoLicenseConstants.AgentFileTypesFeatureID)) {
                            data.features.Add(new LicenseFeature() { id = GaldezoLicenseConstants.AgentFileTypesFeatureID, expires = agentFileBeat.expires });
                        }
                    }
                }
            }

            // Backfilled features are part of the license, so Initialize and Verify treat them
            // like the issued ones.
            return new GaldezoLicense(zone, data);
        }

        /// <summary>
        /// Reads the current table, which only changes when Verify runs on a new UTC day.
        /// </summary>
        public bool HasFeature(Guid feature) => this.features.ContainsKey(feature);
    }
}
