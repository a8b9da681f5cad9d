/*
 * Sort order for a list view: the id is marked required and dir is optional.
 */
using Galdezo.Json;

namespace Galdezo.API.Common.ListView
{
    [JsonObject]
    public class Sort
    {
        [JsonProperty(Required = true)]
        public string id;
        [JsonProperty]
        public string dir = "";
    }
}
