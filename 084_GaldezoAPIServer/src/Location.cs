/*
 * Wraps the remote API's location endpoints as static methods and defines their request and
 * response shapes. Each method passes the caller's context and request to Rpc, along with an
 * endpoint name looked up through Strings.Get by number. Add, Get and List use Rpc.Call with the
 * expected response type and cast its result. Modify, Move and Remove use Rpc.Execute and return
 * nothing. Add returns a location Guid, and Get, Modify, Move and Remove take that Guid as a
 * required field.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;
namespace Galdezo.API.Server
{
    public static class Location
    {
        public static AddResponse Add(ApiContext context, AddRequest request)
        {
            // The cast assumes Rpc.Call returns an AddResponse for the type it was given; any
            // other non-null object raises InvalidCastException.
            return (AddResponse)Rpc.Call(context, Strings.Get("", 63404), request, typeof(AddResponse), null);
        }

        public static GetResponse Get(ApiContext context, GetRequest request)
        {
            return (GetResponse)Rpc.Call(context, Strings.Get("", 61674), request, typeof(GetResponse), null);
        }

        public static ListResponse List(ApiContext context, ListRequest request)
        {
            return (ListResponse)Rpc.Call(context, Strings.Get("", 60245), request, typeof(ListResponse), null);
        }

        public static void Modify(ApiContext context, ModifyRequest request)
        {
            // Modify returns no data, so it uses Rpc.Execute instead of Rpc.Call and passes no
            // response type.
            Rpc.Execute(context, Strings.Get("", 57983), request, null);
        }

        public static void Move(ApiContext context, MoveRequest request)
        {
            Rpc.Execute(context, Strings.Get("", 60793), request, null);
        }

        public static void Remove(ApiContext context, RemoveRequest request)
        {
            Rpc.Execute(context, Strings.Get("", 61518), request, null);
        }

        /// <summary>
        /// Adds no fields of its own; skip, take, viewId, sort and filter come from List.Request.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class ListRequest : List.Request
        {
        }

        [JsonObject(MemberSerialization.OptIn)]
        public class ListResponseEntry
        {
            [JsonProperty]
            public Guid locationId;
            [JsonProperty]
            public string name;
            [JsonProperty]
            public string description;
            [JsonProperty]
            public bool enabled;
            [JsonProperty]
            public bool authenticator;
            [JsonProperty]
            public int position;
        }

        [JsonObject(MemberSerialization.OptIn)]
        public class ListResponse : ResponseBase
        {
            [JsonProperty]
            public int count;
            /// <summary>
            /// Starts as an empty list rather than null, so a freshly built response can be
            /// iterated or appended to directly.
            /// </summary>
            [JsonProperty]
            public List<ListResponseEntry> locations = new List<ListResponseEntry>();
        }

        [JsonObject(MemberSerialization.OptIn)]
        public class AddRequest : RequestBase
        {
            [JsonProperty(Required=true)]
            public string name;
            [JsonProperty]
            public string description;
            [JsonProperty]
            public bool authenticator;
            /// <summary>
            /// Defaults to true, so a request built without setting enabled carries true.
            /// </summary>
            [JsonProperty]
            public bool enabled = true;
        }

        [JsonObject(MemberSerialization.OptIn)]
        public class AddResponse : ResponseBase
        {
            [JsonProperty]
            public Guid locationId;
        }
        [JsonObject(MemberSerialization.OptIn)]
        public class GetRequest : RequestBase
        {
            [JsonProperty(Required = true)]
            public Guid locationId;
        }

        [JsonObject(MemberSerialization.OptIn)]
        public class GetResponse : ResponseBase
        {
            [JsonProperty]
            public string name;
            [JsonProperty]
            public string description;
            [JsonProperty]
            public bool enabled;
            [JsonProperty]
            public bool authenticator;
            [JsonProperty]
            public int position;
        }

        [JsonObject(MemberSerialization.OptIn)]
        public class ModifyRequest : RequestBase
        {
            [JsonProperty(Required = true)]
            public Guid locationId;
            [JsonProperty]
            public string name;
            [JsonProperty]
            public string description;
            /// <summary>
            /// Unlike in AddRequest, enabled and authenticator are nullable here, so a request can
            /// leave them null instead of having to send true or false. Name and description
            /// likewise stay null when they are not set.
            /// </summary>
            [JsonProperty]
            public bool? enabled;
            [JsonProperty]
            public bool? authenticator;
        }

        [JsonObject(MemberSerialization.OptIn)]
        public class MoveRequest : RequestBase
        {
            [JsonProperty(Required = true)]
            public Guid locationId;
            /// <summary>
            /// Both fields are Required, so a move must name the location and its target position.
            /// </summary>
            [JsonProperty(Required = true)]
            public int position;
        }
        [JsonObject(MemberSerialization.OptIn)]
        public class RemoveRequest : RequestBase
        {
            [JsonProperty(Required = true)]
            public Guid locationId;
        }
    }
}
