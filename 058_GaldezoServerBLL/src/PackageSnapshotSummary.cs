/*
 * Read-only REST summary of one package snapshot. The constructor copies its ID, name, creation
 * time and version, and turns its type into an entitlement stage.
 */
using Galdezo.Rest;
using System;

namespace Galdezo.Server.BLL
{
    [RestResource()]
    public class PackageSnapshotSummary
    {
        [RestProperty()]
        public Guid ID { get; }

        [RestProperty()]
        public PackageEntitlementStage Stage { get; }

        [RestProperty()]
        public string Name { get; }

        [RestProperty()]
        public DateTime CreatedAt { get; }

        [RestProperty()]
        public int Version { get; }

        internal PackageSnapshotSummary(PackageSnapshot snapshot)
        {
            ID = snapshot.ID;
            // The cast keeps the snapshot's numeric type value, so it relies on both enums using
            // the same numbers for the same stage.
            Stage = (PackageEntitlementStage) snapshot.Type;
            Name = snapshot.Name;
            CreatedAt = snapshot.CreatedAt;
            Version = snapshot.Version;
        }
    }
}
