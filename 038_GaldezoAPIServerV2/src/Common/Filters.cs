using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.API.Server.V2.Common
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Filter
    {
        [JsonProperty]
        public string type;
        [JsonProperty]
        public string value;
        [JsonProperty]
        public string data;
        [JsonProperty]
        public FilterOperator @operator;
        [JsonProperty]
        public List<EntityAttribute> attributes;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class FilterSet
    {
        [JsonProperty]
        public List<Filter> filters = new List<Filter>();
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Filters
    {
        [JsonProperty]
        public FilterSetOperator @operator;
        [JsonProperty]
        public List<FilterSet> filterSets = new List<FilterSet>();
    }
}
