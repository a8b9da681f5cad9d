/*
 * A tag with a Guid ID and a name, plus an optional icon reference, color and description, each of
 * which may stay null.
 */
using Galdezo.Json;
using System;

namespace Galdezo.API.ServerAgent.V1
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Tag
    {
        [JsonProperty(Name = "id")]
        public Guid ID { get; set; }

        [JsonProperty(Name = "icon", Ignore = IgnoreCondition.WhenNull)]
        public ContentRef Icon { get; set; }

        [JsonProperty(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Color is kept as a plain string, and its format is not checked here.
        /// </summary>
        [JsonProperty(Name = "color", Ignore = IgnoreCondition.WhenNull)]
        public string Color { get; set; }

        [JsonProperty(Name = "description", Ignore = IgnoreCondition.WhenNull)]
        public string Description { get; set; }
    }
}
