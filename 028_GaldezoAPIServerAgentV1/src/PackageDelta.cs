/*
 * Lists a package by ID and ETag together with the ID and ETag of each of its snapshots, and
 * RefreshRequest.DeviceInfo.Packages holds one of these per package.
 */
using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.API.ServerAgent.V1
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class PackageDelta
    {
        [JsonProperty(Name = "id")]
        public Guid ID { get; set; }

        [JsonProperty(Name = "etag", Ignore = IgnoreCondition.WhenNull)]
        public string ETag { get; set; }

        /// <summary>
        /// Starts as an empty list; callers add Snapshot entries rather than assigning a new list.
        /// </summary>
        [JsonProperty(Name = "snapshots", Ignore = IgnoreCondition.WhenEmpty)]
        public List<Snapshot> Snapshots { get; private set; } = new List<Snapshot>();

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class Snapshot
        {
            [JsonProperty(Name = "id")]
            public Guid ID { get; set; }

            [JsonProperty(Name = "etag", Ignore = IgnoreCondition.WhenNull)]
            public string ETag { get; set; }
        }
    }
}
