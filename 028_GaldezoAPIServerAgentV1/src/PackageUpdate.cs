/*
 * Describes a change to one package: its ID and ETag, a flag value, optional new header data as
 * Package4, and per-snapshot entries. Each of those entries has its own flags and optional
 * PackageSnapshot4 content, and Zone.Packages holds a list of these updates.
 */
using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.API.ServerAgent.V1
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class PackageUpdate
    {
        [JsonProperty(Name = "id")]
        public Guid ID { get; set; }

        [JsonProperty(Name = "data4", Ignore = IgnoreCondition.WhenNull)]
        public Package4 Data { get; set; }

        [JsonProperty(Name = "etag", Ignore = IgnoreCondition.WhenNull)]
        public string ETag { get; set; }

        /// <summary>
        /// Defaults to PackageUpdateFlag.Updated, so a new instance reports an update unless the
        /// flags are reassigned.
        /// </summary>
        [JsonProperty(Name = "flags", Ignore = IgnoreCondition.WhenEmpty)]
        public PackageUpdateFlag Flags { get; set; } = PackageUpdateFlag.Updated;

        [JsonProperty(Name = "snapshots", Ignore = IgnoreCondition.WhenEmpty)]
        public List<Snapshot> Snapshots { get; private set; } = new List<Snapshot>();

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class Snapshot
        {
            [JsonProperty(Name = "id")]
            public Guid ID { get; set; }

            [JsonProperty(Name = "etag", Ignore = IgnoreCondition.WhenNull)]
            public string ETag { get; set; }

            [JsonProperty(Name = "flags", Ignore = IgnoreCondition.WhenEmpty)]
            public PackageSnapshotUpdateFlag Flags { get; set; }

            /// <summary>
            /// May stay null; the wire name is "data4", as for the package-level Data.
            /// </summary>
            [JsonProperty(Name = "data4", Ignore = IgnoreCondition.WhenNull)]
            public PackageSnapshot4 Data { get; set; }
        }
    }
}
