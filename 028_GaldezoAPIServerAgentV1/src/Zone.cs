/*
 * Describes a zone: ID, version, optional workspace and device sections, and two package lists.
 * One list holds full Package3 records and the other holds PackageUpdate entries; each is created
 * empty and filled in place.
 */
using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.API.ServerAgent.V1
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Zone
    {
        [JsonProperty(Name = "id")]
        public Guid ID { get; set; }
        
        [JsonProperty(Name = "version")]
        public System.Version Version { get; set; }

        /// <summary>
        /// Wire name "user" holds a Workspace, and "packages4" below holds PackageUpdate entries.
        /// </summary>
        [JsonProperty(Name = "user", Ignore = IgnoreCondition.WhenNull)]
        public Workspace Workspace { get; set; }

        [JsonProperty(Name = "device", Ignore = IgnoreCondition.WhenNull)]
        public Device Device { get; set; }

        [JsonProperty(Name = "packages3", Ignore = IgnoreCondition.WhenEmpty)]
        public List<Package3> Packages3 { get; private set; } = new List<Package3>();

        [JsonProperty(Name = "packages4", Ignore = IgnoreCondition.WhenEmpty)]
        public List<PackageUpdate> Packages { get; private set; } = new List<PackageUpdate>();
    }
}
