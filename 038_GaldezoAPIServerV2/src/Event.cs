/*
 * Defines the request and response shapes for adding, fetching and listing events, plus one static
 * entry point per operation. Add, Get and List each pass their own MethodInfo, the request object
 * and the expected response type to ApiBase.InvokeApiRequest, then cast what it returns to that
 * response type. The classes hold no state of their own, so each call depends only on the context
 * and request passed in.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.API.Server.V2.Common;

namespace Galdezo.API.Server.V2
{
    /// <summary>
    /// The wire types are nested under this class, so Event.AddRequest and FilterSet.AddRequest are
    /// distinct types even though they share a simple name.
    /// </summary>
    public static class Event
    {
        #region Add

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class AddRequest : RequestBase
        {
                [JsonProperty()]
                public String type;

                [JsonProperty()]
                public String identity;

                /// <summary>
                /// Nullable, so an add can omit the package; the field stays null when not set.
                /// </summary>
                [JsonProperty()]
                public Guid? packageId;

                [JsonProperty()]
                public String data;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class AddResponse : ResponseBase
        {
                [JsonProperty()]
                public Guid? eventId;
        }

        public static AddResponse Add(ApiContext context, AddRequest request)
        {
            // The cast throws InvalidCastException if InvokeApiRequest returns an object of
            // another type, while a null result passes through as null. Because GetCurrentMethod
            // hands over this method's own MethodInfo, renaming or moving the method changes what
            // is sent.
            AddResponse response = (AddResponse)ApiBase.InvokeApiRequest(context, MethodInfo.GetCurrentMethod(), request, typeof(AddResponse));
            return response;
        }

        #endregion

        #region Get

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class GetResponse : ResponseBase
        {
                [JsonProperty()]
                public String type;

                [JsonProperty()]
                public DateTime creationTime;

                /// <summary>
                /// The identity is sent as a plain String in AddRequest but comes back here as a
                /// Common.Identity object.
                /// </summary>
                [JsonProperty()]
                public Common.Identity identity;

                [JsonProperty()]
                public Common.Entity device;

                [JsonProperty()]
                public Guid? serverId;

                [JsonProperty()]
                public Common.Entity package;

                [JsonProperty()]
                public String data;


        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class GetRequest : RequestBase
        {
                /// <summary>
                /// Non-nullable, so it would read as Guid.Empty if left unset; Required marks it as
                /// mandatory.
                /// </summary>
                [JsonProperty(Required = true)]
                public Guid eventId;
        }

        public static GetResponse Get(ApiContext context, GetRequest request)
        {
            GetResponse response = (GetResponse)ApiBase.InvokeApiRequest(context, MethodInfo.GetCurrentMethod(), request, typeof(GetResponse));
            return response;
        }
        #endregion

        #region List
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ListResponseEntry
        {
                /// <summary>
                /// Each entry repeats the GetResponse fields plus eventId, but leaves out data.
                /// </summary>
                [JsonProperty()]
                public Guid eventId;

                [JsonProperty()]
                public String type;

                [JsonProperty()]
                public DateTime creationTime;

                [JsonProperty()]
                public Common.Identity identity;

                [JsonProperty()]
                public Common.Entity device;

                [JsonProperty()]
                public Guid? serverId;

                [JsonProperty()]
                public Common.Entity package;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ListResponse : ResponseBase
        {
                /// <summary>
                /// Initialised to an empty list, so a freshly built response has no null list even
                /// when nothing matches.
                /// </summary>
                [JsonProperty()]
                public List<ListResponseEntry> events = new List<ListResponseEntry>();
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ListRequest : RequestBase
        {
                [JsonProperty()]
                public Guid? deviceId;

                [JsonProperty()]
                public Guid? packageId;

                [JsonProperty()]
                public String identity;

                /// <summary>
                /// Left null unless set, because no default array is created.
                /// </summary>
                [JsonProperty()]
                public String[] types;
        }

        public static ListResponse List(ApiContext context, ListRequest request)
        {
            ListResponse response = (ListResponse)ApiBase.InvokeApiRequest(context, MethodInfo.GetCurrentMethod(), request, typeof(ListResponse));
            return response;
        }
        #endregion

    }
}
