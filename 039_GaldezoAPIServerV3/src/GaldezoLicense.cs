/*
 * Read-only REST data shapes for a license and the features attached to it. Every property has a
 * protected setter and both constructors are internal, so code outside this assembly can receive
 * these objects but cannot build or edit them. GaldezoLicense carries names, counts, state and a
 * list of GaldezoLicenseFeature items, each known only by its Guid.
 */
using Galdezo.Rest;
using System;

namespace Galdezo.API.Server.V3 {
    [RestResource]
    public class GaldezoLicenseFeature {
        [RestProperty]
        public Guid ID { get; protected set; }

        internal GaldezoLicenseFeature() { }
    }

    [RestResource]
    public class GaldezoLicense {
        [RestProperty]
        public string Name { get; protected set; }

        [RestProperty]
        public DateTime? Expires { get; protected set; }

        [RestProperty]
        public string VirtualHost { get; protected set; }

        [RestProperty]
        public string Type { get; protected set; }

        [RestProperty]
        public int PurchasedCount { get; protected set; }

        [RestProperty]
        public string PurchasedType { get; protected set; }

        [RestProperty]
        public int BillableCount { get; protected set; }

        [RestProperty]
        public int ExcludedCount { get; protected set; }

        /// <summary>
        /// Nullable for the same reason: null means no refresh time was given.
        /// </summary>
        [RestProperty]
        public DateTime? BillableRefreshedAt { get; protected set; }

        [RestProperty]
        public GaldezoLicenseOverUsage OverUsage { get; protected set; }

        [RestProperty]
        public GaldezoLicenseState State { get; protected set; }

        [RestProperty]
        public global::System.Collections.Generic.List<GaldezoLicenseFeature> Features { get; protected set; }

        internal GaldezoLicense() { }
    }
}
