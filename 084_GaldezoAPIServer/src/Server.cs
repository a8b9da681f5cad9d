/*
 * Exposes the server get, list and remove API calls as static methods that pass a method constant
 * and a request to ApiContext.Request. Get and List return a typed response, while Remove uses the
 * untyped Request overload and returns nothing to the caller. Each nested class is an opt-in JSON
 * shape: requests that name a server by a required Guid, a single-server record, and a list
 * response holding entries with a count.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;

using Galdezo.API.Common;
using Galdezo.Cache;
using Galdezo.Inventory;
using Galdezo.Logger;



    namespace Galdezo.API.Server
{
    public static partial class Server
    {
        #region Methods

        public static GetResponse Get( ApiContext context, GetRequest request )
        {
            return context.Request<GetRequest, GetResponse>( ApiMethods.SERVER_GET, request );
        }

        public static ListResponse List( ApiContext context, ListRequest request )
        {
            return context.Request<ListRequest, ListResponse>( ApiMethods.SERVER_LIST, request );
        }

        public static void Remove( ApiContext context, RemoveRequest request )
        {
            context.Request( ApiMethods.SERVER_REMOVE, request );
        }


        #endregion

        #region Subclasses

        //SERVER_GET
        [JsonObject( MemberSerialization.OptIn )]
        public class GetRequest : RequestBase
        {
            [JsonProperty( Required = true )]
            public Guid serverId;
        }

        [JsonObject( MemberSerialization.OptIn )]
        public class GetResponse : ResponseBase
        {
            [JsonProperty]
            public string name;

            [JsonProperty]
            public string fqdn;

            [JsonProperty]
            public string ip;

            [JsonProperty]
            public string version;
        }

        //SERVER_LIST
        [JsonObject( MemberSerialization.OptIn )]
        public class ListRequest : List.Request
        {
        }

        /// <summary>
        /// Same fields as GetResponse plus serverId, and it does not derive from ResponseBase,
        /// because it is not a response on its own but an element of ListResponse.servers.
        /// </summary>
        [JsonObject( MemberSerialization.OptIn )]
        public class ListResponseEntry
        {
            [JsonProperty]
            public Guid serverId;

            [JsonProperty]
            public string name;

            [JsonProperty]
            public string fqdn;

            [JsonProperty]
            public string ip;

            [JsonProperty]
            public string version;
        }

        [JsonObject( MemberSerialization.OptIn )]
        public class ListResponse : ResponseBase
        {
            /// <summary>
            /// Set independently of servers; nothing in this code keeps it equal to servers.Count.
            /// </summary>
            [JsonProperty]
            public int count;

            /// <summary>
            /// Starts as an empty list, so a freshly built response never has a null servers field.
            /// </summary>
            [JsonProperty]
            public List<ListResponseEntry> servers = new List<ListResponseEntry>();
        }

        //SERVER_REMOVE
        [JsonObject( MemberSerialization.OptIn )]
        public class RemoveRequest : RequestBase
        {
            [JsonProperty( Required = true )]
            public Guid serverId;
        }

        #endregion
    }
}
