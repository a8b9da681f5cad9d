/*
 * Groups a list of Action objects with shared options: a collection, an error flag, single-action
 * and frequency values, filters and attributes. It is a plain JSON-serialized container with no
 * logic, and it nests Action the same way Action nests Attribute.
 */
using System;
using Galdezo.Json;
using Galdezo.DAL;
using System.Collections.Generic;

namespace Galdezo.Agent.DAL
{
    [JsonObject(MemberSerialization.OptOut)]
    public sealed class ActionSet
    {
        public ActionSet()
	    {
	    }

        public Guid ID { get; set; }
        public int Type { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public string Name { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public string Collection { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
        public bool IgnoreErrors { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
        public bool SingleAction { get; set; }

        public int Frequency { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public Filters Filters { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
        public List<Action> Actions { get; private set; } = new List<Action>();

        [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
        public List<Attribute> Attributes { get; private set; } = new List<Attribute>();
    }
}
