using System;
using Galdezo.Json;
using Galdezo.DAL;
using System.Collections.Generic;

namespace Galdezo.Agent.DAL
{
    [JsonObject(MemberSerialization.Default)]
    public sealed class ActionSet
    {
        public ActionSet()
	    {
	    }

        public Guid ID { get; set; }
        public int Type { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.IfNull)]
        public string Name { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.IfNull)]
        public string Collection { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.IfFalse)]
        public bool IgnoreErrors { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.IfFalse)]
        public bool SingleAction { get; set; }

        public int Frequency { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.IfNull)]
        public Filters Filters { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
        public List<Action> Actions { get; private set; } = new List<Action>();

        [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
        public List<Attribute> Attributes { get; private set; } = new List<Attribute>();
    }
}
