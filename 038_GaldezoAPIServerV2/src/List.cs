/*
 * Defines the shared paging, sorting and filtering fields that list requests in this namespace
 * inherit through Request, plus the filter, sort and column shapes those requests carry.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server.V2
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public static class List
    {
        [JsonObject]
        public class Filter
        {
            [JsonProperty]
            public string id;
            [JsonProperty]
            public string value;
            /// <summary>
            /// The @ prefix lets the keyword operator be a field name. A new Filter compares with
            /// equals unless changed.
            /// </summary>
            [JsonProperty]
            public string @operator = "equals";
        }

        [JsonObject]
        public class Filters
        {
            /// <summary>
            /// A new Filters joins its entries with and. Inside this class, List&lt;Filter&gt; is
            /// the generic collection, told apart from the List class by its type argument.
            /// </summary>
            [JsonProperty]
            public string logic = "and";
            [JsonProperty]
            public List<Filter> filters = new List<Filter>();
        }

        [JsonObject]
        public class Sort
        {
            [JsonProperty(Required = true)]
            public string id;
            [JsonProperty]
            public string dir = "asc";
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class Column
        {
            [JsonProperty]
            public string id;
        }

        public class Request : RequestBase
        {
            [JsonProperty]
            public int? skip;
            [JsonProperty]
            public int? take;
            [JsonProperty]
            public Guid? viewId;
            [JsonProperty]
            public Sort sort;

            /// <summary>
            /// Name gives this field the wire name filter, although the field itself is called
            /// filters.
            /// </summary>
            [JsonProperty(Name = "filter")]
            public Filters filters;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class Response : ResponseBase
        {
            [JsonProperty]
            public int count;
        }
    }
}
