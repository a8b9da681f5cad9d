/*
 * Wraps the server's location routes the same way as the identity calls: each method passes its
 * route and request to ApiExecutor, then casts to the named response type or uses ExecuteVoid.
 * Locations are addressed by a Guid locationId that Add returns and that Get, Modify, Move and
 * Remove require. Each location has an integer position, which Move changes and Get and List
 * report.
 */
using System;
using System.Collections.Generic;

using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server.V2
{
    /// <summary>
    /// Location API
    /// </summary>
    public static class Location
    {
        #region Location Add Operation
        public static AddResponse Add(ApiContext context, AddRequest request) => (AddResponse)ApiExecutor.Execute(context, "location/add", request, typeof(AddResponse), null, false);

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class AddRequest : RequestBase
        {
            [JsonProperty(Required = true)]
            public string name;

            [JsonProperty]
            public string description;

            [JsonProperty]
            public bool authenticator;

            /// <summary>
            /// Initialized to true, so a location is added enabled unless the caller sets it false;
            /// authenticator stays false by default.
            /// </summary>
            [JsonProperty]
            public bool enabled = true;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class AddResponse : ResponseBase
        {
            /// <summary>
            /// Id returned by the server; pass it as locationId in the Get, Modify, Move and Remove
            /// requests.
            /// </summary>
            [JsonProperty]
            public Guid locationId;
        }
        #endregion

        #region Location Get Operation
        public static GetResponse Get(ApiContext context, GetRequest request) => (GetResponse)ApiExecutor.Execute(context, "location/get", request, typeof(GetResponse), null, false);

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class GetRequest : RequestBase
        {
            [JsonProperty(Required = true)]
            public Guid locationId;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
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
        #endregion

        #region Location List Operation
        /// <summary>
        /// ListRequest adds nothing to List.Request, so paging, sort, view and filter are its only
        /// inputs. List.Request resolves to the namespace's List class, not this List method,
        /// because base types are looked up among types only.
        /// </summary>
        public static ListResponse List(ApiContext context, ListRequest request) => (ListResponse)ApiExecutor.Execute(context, "location/list", request, typeof(ListResponse), null, false);

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ListRequest : List.Request
        {
        }

        /// <summary>
        /// Holds the fields of GetResponse plus locationId.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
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

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ListResponse : ResponseBase
        {
            /// <summary>
            /// count is read separately from the locations list, so it need not match
            /// locations.Count.
            /// </summary>
            [JsonProperty]
            public int count;
            [JsonProperty]
            public List<ListResponseEntry> locations = new List<ListResponseEntry>();
        }
        #endregion

        #region Location Modify Operation
        public static void Modify(ApiContext context, ModifyRequest request) => ApiExecutor.ExecuteVoid(context, "location/modify", request, null);

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ModifyRequest : RequestBase
        {
            [JsonProperty(Required = true)]
            public Guid locationId;
            [JsonProperty]
            public string name;
            [JsonProperty]
            public string description;
            /// <summary>
            /// Nullable, unlike in AddRequest and GetResponse, so an unset enabled or authenticator
            /// stays distinct from false; name and description may likewise stay null.
            /// </summary>
            [JsonProperty]
            public bool? enabled;
            [JsonProperty]
            public bool? authenticator;
        }
        #endregion

        #region Location Move Operation
        public static void Move(ApiContext context, MoveRequest request) => ApiExecutor.ExecuteVoid(context, "location/move", request, null);

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class MoveRequest : RequestBase
        {
            /// <summary>
            /// Both fields are Required: the location to move and its new integer position.
            /// </summary>
            [JsonProperty(Required = true)]
            public Guid locationId;
            [JsonProperty(Required = true)]
            public int position;
        }
        #endregion


        #region Location Remove Operation

        /// <summary>
        /// Void call; like Modify and Move, it returns nothing to the caller.
        /// </summary>
        public static void Remove(ApiContext context, RemoveRequest request) => ApiExecutor.ExecuteVoid(context, "location/remove", request, null);

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class RemoveRequest : RequestBase
        {
            [JsonProperty(Required = true)]
            public Guid locationId;
        }
        #endregion
    }
}
