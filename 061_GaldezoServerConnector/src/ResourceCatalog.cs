using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Server.Connector
{
    /// <summary>
    /// The catalog information of a <see cref="Resource"/>.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public sealed class ResourceCatalog
    {
        [JsonProperty]
        public string DisplayName { get; set; }

        [JsonProperty]
        public string Excerpt { get; set; }

        [JsonProperty]
        public string Description { get; set; }

        [JsonProperty]
        public string Website { get; set; }

        [JsonProperty]
        public bool Featured { get; set; }

        [JsonProperty]
        public List<Category> Categories { get; private set; } = new List<Category>();

        [JsonProperty]
        public List<Tag> Tags { get; private set; } = new List<Tag>();
    }
}
