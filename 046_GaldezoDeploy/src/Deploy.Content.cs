/*
 * A serializable descriptor for one content item that actions and filters refer to. The id, file
 * name, name and hash are required, and size stays at -1 when the JSON leaves it out.
 */
using Galdezo.Json;

namespace Galdezo.Deploy
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Content
    {
        [JsonProperty(Required = true)]
        public System.Guid contentId;
        [JsonProperty(Required = true)]
        public string filename;
        [JsonProperty(Required = true)]
        public string name;
        [JsonProperty(Required = true)]
        public string hash;
        [JsonProperty]
        public bool onDemand;
        [JsonProperty]
        public long size = -1;
    }
}
