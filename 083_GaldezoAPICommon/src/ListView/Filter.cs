/*
 * List-view filter payload: Filters groups Filter entries (field id, value, operator) under a
 * single logic string.
 */
using Galdezo.API.Common;
using Galdezo.API.Common.ListView;
using Galdezo.Json;
using System.Collections.Generic;

namespace Galdezo.API.Common.ListView
{
    [JsonObject]
    public class Filter
    {
        [JsonProperty]
        public string id;

        [JsonProperty]
        public string value;

        [JsonProperty]
        public string @operator = "";
    }

    [JsonObject]
    public class Filters
    {
        [JsonProperty]
        public string logic = "";

        /// <summary>
        /// Starts as an empty list, so callers can add filters without a null check.
        /// </summary>
        [JsonProperty]
        public List<Filter> filters = new List<Filter>();
    }
}
