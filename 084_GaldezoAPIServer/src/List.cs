/*
 * Defines the JSON shapes that list endpoints share: a request with paging, view, sort and filter
 * fields, a response that carries a count, and a column identifier. Other classes, such as
 * Location.ListRequest, derive from List.Request to reuse these fields.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.API.Common.ListView;
using Galdezo.Json;
namespace Galdezo.API.Server
{
    [JsonObject(MemberSerialization.OptIn)]
    public static class List
    {
        [JsonObject(MemberSerialization.OptIn)]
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
            public API.Common.ListView.Sort sort;
            /// <summary>
            /// The field is named filters in C# but is written under the JSON key filter.
            /// </summary>
            [JsonProperty(Name = "filter")]
            public API.Common.ListView.Filters filters;
        }

        [JsonObject(MemberSerialization.OptIn)]
        public class Response : ResponseBase
        {
            [JsonProperty]
            public int count;
        }
    }



}
