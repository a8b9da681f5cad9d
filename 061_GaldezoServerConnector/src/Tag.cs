/*
 * Holds a tag's identifier, name, icon, color and description; for JSON, only ID and Name are
 * properties without the Always ignore condition.
 */
using Galdezo.Json;
using System;

namespace Galdezo.Server.Connector
{
    [JsonObject]
    public sealed class Tag
    {
        [JsonProperty]
        public String ID { get; private set; }
        [JsonProperty(Ignore = IgnoreCondition.Always)]
        public Byte[] Icon { get; set; }
        [JsonProperty]
        public String Name { get; set; }
        [JsonProperty(Ignore = IgnoreCondition.Always)]
        public String Color { get; set; }
        [JsonProperty(Ignore = IgnoreCondition.Always)]
        public String Description { get; set; }

        /// <summary>
        /// ID has a private setter, so only this constructor sets it from outside; the other
        /// properties stay settable.
        /// </summary>
        public Tag(String id)
        {
            ID = id;
        }
    }
}
