/*
 * Describes a package as one flat record: identity, display text, state flags, metadata of the
 * current snapshot, and its content (attributes, variables, filters, action sets). Package4 and
 * PackageSnapshot4 each have a constructor that reads a Package3. Together they split it into a
 * header part and a snapshot-content part, and Zone carries lists of both Package3 and the
 * PackageUpdate form that holds those parts.
 */
using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.API.ServerAgent.V1
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Package3
    {
        [JsonProperty(Name = "id")]
        public Guid ID { get; set; }

        [JsonProperty(Name = "name")]
        public string Name { get; set; }

        [JsonProperty(Name = "type")]
        public string Type { get; set; }

        [JsonProperty(Name = "entityType")]
        public int EntityType { get; set; }

        [JsonProperty(Name = "displayName", Ignore = IgnoreCondition.WhenNull)]
        public string DisplayName { get; set; }

        [JsonProperty(Name = "icon", Ignore = IgnoreCondition.WhenNull)]
        public ContentRef Icon { get; set; }

        [JsonProperty(Name = "excerpt", Ignore = IgnoreCondition.WhenNull)]
        public string Excerpt { get; set; }

        [JsonProperty(Name = "description", Ignore = IgnoreCondition.WhenNull)]
        public string Description { get; set; }

        /// <summary>
        /// Defaults to true, so a Package3 built in code counts as enabled until Enabled is set to
        /// false.
        /// </summary>
        [JsonProperty(Name = "enabled")]
        public bool Enabled { get; set; } = true;

        [JsonProperty(Name = "offline", Ignore = IgnoreCondition.WhenEmpty)]
        public bool Offline { get; set; }

        /// <summary>
        /// The wire name is "version" although the property holds the whole SnapshotInfo;
        /// PackageSnapshot4's constructor reads it without a null check, so it must be set before
        /// that conversion.
        /// </summary>
        [JsonProperty(Name = "version")]
        public SnapshotInfo Snapshot { get; set; }

        [JsonProperty(Name = "stage")]
        public int Stage { get; set; }

        /// <summary>
        /// Private setter: callers fill the list created here instead of replacing it, and
        /// ActionSets follows the same pattern.
        /// </summary>
        [JsonProperty(Name = "attributes", Ignore = IgnoreCondition.WhenEmpty)]
        public List<Attribute> Attributes { get; private set; } = new List<Attribute>();

        [JsonProperty(Name = "variables")]
        public VariableSet Variables { get; set; }

        [JsonProperty(Name = "filters", Ignore = IgnoreCondition.WhenNull)]
        public Filters Filters { get; set; }

        [JsonProperty(Name = "actionSets")]
        public List<ActionSet> ActionSets { get; private set; } = new List<ActionSet>();

        /// <summary>
        /// Metadata of the current snapshot; its ID is the only member PackageSnapshot4's
        /// constructor does not copy.
        /// </summary>
        public class SnapshotInfo
        {
            [JsonProperty(Name = "id")]
            public Guid ID { get; set; }

            [JsonProperty(Name = "version")]
            public int Version { get; set; }

            [JsonProperty(Name = "name", Ignore = IgnoreCondition.WhenEmpty)]
            public string Name { get; set; }

            [JsonProperty(Name = "createdAt")]
            public DateTime CreatedAt { get; set; }

            [JsonProperty(Name = "modifiedAt", Ignore = IgnoreCondition.WhenNull)]
            public DateTime? ModifiedAt { get; set; }
        }
    }
}
