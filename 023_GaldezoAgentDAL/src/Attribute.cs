/*
 * Holds one attribute as a JSON-serialized object: a string identifier, an optional link to an
 * entity (which may be a ContentRef) and an optional settings dictionary.
 */
using System;
using Galdezo.Json;
using System.Collections.Generic;

namespace Galdezo.Agent.DAL
{
    [JsonObject(MemberSerialization.OptOut)]
    public sealed class Attribute
    {
        public Attribute()
	    {
	    }

        public string ID { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public EntityRef Link { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
        public Dictionary<string, object> Settings { get; set; }
    }
}
