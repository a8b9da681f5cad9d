using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.API.Server.V2.Common
{
    // A package with its current snapshot, as the refresh of agents from 6.0 on lists it ("packages3").
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Package3
    {
        [JsonProperty]
        public Guid id;
        [JsonProperty]
        public string name;
        [JsonProperty]
        public string type;
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public string displayName;
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public Content icon;
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public string excerpt;
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public string description;
        [JsonProperty]
        public bool enabled = true;
        [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
        public bool offline;
        [JsonProperty]
        public PackageVersion3 version;
        [JsonProperty]
        public PackageSnapshotStage stage;
        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
        public List<EntityAttribute> attributes = new List<EntityAttribute>();
        [JsonProperty]
        public VariableSet variables;
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public Filters filters;
        [JsonProperty]
        public List<ActionSet> actionSets = new List<ActionSet>();
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class PackageVersion3
    {
        [JsonProperty]
        public Guid id;
        [JsonProperty]
        public int version;
        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
        public string name;
    }
}
