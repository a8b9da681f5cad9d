/*
 * A trigger with an integer type, an optional target entity ID and entity type, free-form data and
 * settings, and integer delay and order.
 */
using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.API.ServerAgent.V1
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Trigger
    {
        [JsonProperty(Name = "type")]
        public int Type { get; set; }

        /// <summary>
        /// Non-nullable Guid, so an unset entity is Guid.Empty rather than null, and EntityType
        /// likewise defaults to 0.
        /// </summary>
        [JsonProperty(Name = "entityId", Ignore = IgnoreCondition.WhenEmpty)]
        public Guid Entity { get; set; }

        [JsonProperty(Name = "entityType", Ignore = IgnoreCondition.WhenEmpty)]
        public int EntityType { get; set; }

        [JsonProperty(Name = "data", Ignore = IgnoreCondition.WhenNull)]
        public string Data { get; set; }

        /// <summary>
        /// No initializer, so Settings is null unless assigned.
        /// </summary>
        [JsonProperty(Name = "settings", Ignore = IgnoreCondition.WhenNull)]
        public Dictionary<string, object> Settings { get; set; }

        [JsonProperty(Name = "delay", Ignore = IgnoreCondition.WhenEmpty)]
        public int Delay { get; set; }

        [JsonProperty(Name = "order", Ignore = IgnoreCondition.WhenEmpty)]
        public int Order { get; set; }
    }
}
