/*
 * Holds the content of one package snapshot: version metadata, stage, attributes, variables,
 * filters and action sets. The Package3 constructor fills it from Package3.Snapshot plus the
 * package-level content fields, and PackageUpdate.Snapshot carries it as Data.
 */
using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.API.ServerAgent.V1
{
    public class PackageSnapshot4
    {
        [JsonProperty(Name = "version")]
        public int Version { get; set; }

        [JsonProperty(Name = "name", Ignore = IgnoreCondition.WhenEmpty)]
        public string Name { get; set; }

        [JsonProperty(Name = "createdAt")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty(Name = "modifiedAt", Ignore = IgnoreCondition.WhenNull)]
        public DateTime? ModifiedAt { get; set; }

        [JsonProperty(Name = "stage")]
        public int Stage { get; set; }

        [JsonProperty(Name = "attributes", Ignore = IgnoreCondition.WhenEmpty)]
        public List<Attribute> Attributes { get; private set; } = new List<Attribute>();

        [JsonProperty(Name = "variables", Ignore = IgnoreCondition.WhenNull)]
        public VariableSet Variables { get; set; }

        [JsonProperty(Name = "filters", Ignore = IgnoreCondition.WhenNull)]
        public Filters Filters { get; set; }

        [JsonProperty(Name = "actionSets", Ignore = IgnoreCondition.WhenEmpty)]
        public List<ActionSet> ActionSets { get; private set; } = new List<ActionSet>();

        public PackageSnapshot4() { }

        /// <summary>
        /// Dereferences package3.Snapshot without a check, so a Package3 whose Snapshot is null
        /// throws NullReferenceException here; Snapshot.ID is not copied.
        /// </summary>
        public PackageSnapshot4(Package3 package3)
        {
            Version = package3.Snapshot.Version;
            Name = package3.Snapshot.Name;
            CreatedAt = package3.Snapshot.CreatedAt;
            ModifiedAt = package3.Snapshot.ModifiedAt;
            Stage = package3.Stage;
            // Assigns the same list and object references rather than copies, so later changes to
            // Attributes, Variables, Filters or ActionSets through either object show up in both.
            Attributes = package3.Attributes;
            Variables = package3.Variables;
            Filters = package3.Filters;
            ActionSets = package3.ActionSets;
        }
    }
}
