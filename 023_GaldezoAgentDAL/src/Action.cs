/*
 * Describes one action as a JSON-serialized object with no behavior of its own: an identifier, a
 * name, a type string, a context number, an error flag, optional settings, optional filters and
 * attached attributes.
 */
using System;
using Galdezo.Json;
using Galdezo.DAL;
using System.Collections.Generic;

namespace Galdezo.Agent.DAL
{
    [JsonObject(MemberSerialization.OptOut)]
    public sealed class Action
    {
        public Action()
	    {
	    }

        public Guid ID { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public int Context { get; set; }
        public bool IgnoreErrors { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
        public Dictionary<string, object> Settings { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public Filters Filters { get; set; }
        
        [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
        public List<Attribute> Attributes { get; private set; } = new List<Attribute>();
    }
}
