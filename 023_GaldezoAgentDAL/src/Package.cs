/*
 * Defines the stored package record, a DataObject keyed by Guid that Packages reads and writes in
 * Database.Packages and locates by its Parent and ID pair. The Snapshots list holds
 * PackageSnapshot entries and is created per instance with room for 16. Unlike the small value
 * classes, it uses OptOut member serialization.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Json.Db;

namespace Galdezo.Agent.DAL
{
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public sealed class Package : DataObject<Guid>
    {
        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty, Name = "Snapshots")]
        public List<PackageSnapshot> Snapshots { get; private set; } = new List<PackageSnapshot>(16);

        [JsonProperty(Ignore = IgnoreCondition.Default, Name = "Parent")]
        public Guid Parent { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.Default, Name = "Name")]
        public string Name { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.Default, Name = "Type")]
        public string Type { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.Default, Name = "EntityType")]
        public int EntityType { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.Default, Name = "Enabled")]
        public bool Enabled { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.Default, Name = "Offline")]
        public bool Offline { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.WhenNull, Name = "ETag")]
        public string ETag { get; set; }

        /// <summary>
        /// A new package gets a fresh sequential Guid and the New state. Packages.Add inserts it
        /// and then calls Commit.
        /// </summary>
        public Package() : base(DataObjectState.New, SequentialGuid.NewGuid()) { }
        /// <summary>
        /// The id-taking overload starts the object in the ReadOnly state instead of New.
        /// </summary>
        public Package(Guid id) : base(DataObjectState.ReadOnly, id) { }
    }
}
