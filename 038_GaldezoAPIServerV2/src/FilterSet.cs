/*
 * Describes the API for filter sets tied to an entity and for the filters inside each set, with
 * one request and response class per operation and a static method that submits it. Each method
 * passes its own MethodInfo, the request and a response type to ApiBase.InvokeApiRequest. Add, Get
 * and List cast the result to their response type, while Remove and Modify pass null as the type
 * and discard the return value. Adding a filter set takes an entityId and returns a filterSetId,
 * which Filter.Add and Filter.List then take; Filter.Add returns a filterId used by Get, Modify
 * and Remove.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Galdezo.API.Server.V2.Common;
using Galdezo.Json;

namespace Galdezo.API.Server.V2
{
    public static class FilterSet
    {
        #region Add
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class AddRequest : RequestBase
        {
            /// <summary>
            /// Required; ListRequest takes the same entityId field to return the sets.
            /// </summary>
            [JsonProperty(Required = true)]
            public Guid entityId;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class AddResponse : ResponseBase
        {
            /// <summary>
            /// Not nullable, so it reads as Guid.Empty if the response never sets it.
            /// </summary>
            [JsonProperty()]
            public Guid filterSetId;
        }

        public static AddResponse Add(ApiContext context, AddRequest request)
        {
            AddResponse response = (AddResponse)ApiBase.InvokeApiRequest(context, MethodInfo.GetCurrentMethod(), request, typeof(AddResponse));
            return response;
        }
        #endregion

        #region List
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ListRequest : RequestBase
        {
            [JsonProperty(Required = true)]
            public Guid entityId;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ListResponse : ResponseBase
        {
            /// <summary>
            /// Holds bare filter set ids only; the filters in each set are fetched separately
            /// through Filter.List with one of these ids.
            /// </summary>
            [JsonProperty()]
            public List<Guid> filterSets = new List<Guid>();
        }

        public static ListResponse List(ApiContext context, ListRequest request)
        {
            ListResponse response = (ListResponse)ApiBase.InvokeApiRequest(context, MethodInfo.GetCurrentMethod(), request, typeof(ListResponse));
            return response;
        }
        #endregion

        #region Remove
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class RemoveRequest : RequestBase
        {
            [JsonProperty(Required = true)]
            public Guid filterSetId;
        }

        /// <summary>
        /// Passes null as the response type and ignores the return value, so the caller gets no
        /// result; any failure can only reach the caller as an exception.
        /// </summary>
        public static void Remove(ApiContext context, RemoveRequest request)
        {
            ApiBase.InvokeApiRequest(context, MethodInfo.GetCurrentMethod(), request, null);
        }
        #endregion

        /// <summary>
        /// Groups the operations on single filters; each one takes either a filterSetId from the
        /// outer class or a filterId returned by Filter.Add.
        /// </summary>
        public static class Filter
        {
            #region Add
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class AddRequestAttribute
            {
                    [JsonProperty()]
                    public String name;

                    [JsonProperty()]
                    public String type;

                    [JsonProperty()]
                    public Guid? link;

                    [JsonProperty()]
                    public Dictionary<String, Object> data;
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class AddRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid filterSetId;

                [JsonProperty(Required = true)]
                public String type;

                [JsonProperty(Required = true)]
                public String value;

                [JsonProperty()]
                public String data;

                /// <summary>
                /// The JSON name is set to operator because operator is a C# keyword and cannot
                /// serve as a field name without an escape; the value is required when adding.
                /// </summary>
                [JsonProperty(Name = "operator", Required = true)]
                public FilterOperator filterOperator;

                /// <summary>
                /// Optional and not initialised, so it is null when the caller sends no attributes.
                /// </summary>
                [JsonProperty()]
                public List<AddRequestAttribute> attributes;
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class AddResponse : ResponseBase
            {
                [JsonProperty()]
                public Guid filterId;
            }

            public static AddResponse Add(ApiContext context, AddRequest request)
            {
                // Follows the same pattern as the outer Add: the cast throws InvalidCastException
                // on a result of another type and passes null through.
                AddResponse response = (AddResponse)ApiBase.InvokeApiRequest(context, MethodInfo.GetCurrentMethod(), request, typeof(AddResponse));
                return response;
            }
            #endregion

            #region Get
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class GetRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid filterId;
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class GetResponseAttribute
            {
                    [JsonProperty()]
                    public String name;

                    [JsonProperty()]
                    public String type;

                    [JsonProperty()]
                    public Guid? link;

                    [JsonProperty()]
                    public Dictionary<String, Object> data;

                    [JsonProperty()]
                    public Dictionary<String, Object> entity;
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class GetResponse : ResponseBase
            {
                [JsonProperty()]
                public String type;

                [JsonProperty()]
                public String value;

                [JsonProperty()]
                public String data;

                [JsonProperty(Name = "operator")]
                public FilterOperator filterOperator;

                /// <summary>
                /// Starts as an empty list, so a new response for a filter with no attributes holds
                /// an empty list rather than null.
                /// </summary>
                [JsonProperty()]
                public List<GetResponseAttribute> attributes = new List<GetResponseAttribute>();
            }

            public static GetResponse Get(ApiContext context, GetRequest request)
            {
                GetResponse response = (GetResponse)ApiBase.InvokeApiRequest(context, MethodInfo.GetCurrentMethod(), request, typeof(GetResponse));
                return response;
            }
            #endregion

            #region List
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ListRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid filterSetId;
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ListResponseAttribute
            {
                [JsonProperty()]
                public String name;

                [JsonProperty()]
                public String type;

                [JsonProperty()]
                public Guid? link;

                [JsonProperty()]
                public Dictionary<String, Object> data;

                [JsonProperty()]
                public Dictionary<String, Object> entity;
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ListResponseEntry
            {
                [JsonProperty()]
                public Guid filterId;

                [JsonProperty()]
                public String type;

                [JsonProperty()]
                public String value;

                [JsonProperty()]
                public String data;

                [JsonProperty(Name = "operator")]
                public FilterOperator filterOperator;

                [JsonProperty()]
                public List<ListResponseAttribute> attributes = new List<ListResponseAttribute>();
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ListResponse : ResponseBase
            {
                [JsonProperty()]
                public List<ListResponseEntry> filters = new List<ListResponseEntry>();
            }

            public static ListResponse List(ApiContext context, ListRequest request)
            {
                ListResponse response = (ListResponse)ApiBase.InvokeApiRequest(context, MethodInfo.GetCurrentMethod(), request, typeof(ListResponse));
                return response;
            }
            #endregion

            #region Modify
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ModifyRequestAttribute
            {
                    [JsonProperty()]
                    public String name;

                    [JsonProperty()]
                    public String type;

                    [JsonProperty()]
                    public Guid? link;

                    [JsonProperty()]
                    public Dictionary<String, Object> data;
            }

            /// <summary>
            /// No field is marked Required; filterId is non-nullable, so it reads as Guid.Empty
            /// when left unset.
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ModifyRequest : RequestBase
            {
                [JsonProperty()]
                public Guid filterId;

                [JsonProperty()]
                public String type;

                [JsonProperty()]
                public String value;

                [JsonProperty()]
                public String data;

                /// <summary>
                /// Nullable here, unlike in AddRequest where the operator is required, so a modify
                /// request can carry no operator.
                /// </summary>
                [JsonProperty(Name = "operator")]
                public FilterOperator? filterOperator;

                /// <summary>
                /// Takes AddRequestAttribute items, the same shape used when adding a filter.
                /// </summary>
                [JsonProperty()]
                public List<AddRequestAttribute> attributes;

            }

            public static void Modify(ApiContext context, ModifyRequest request)
            {
                // Like Remove, it sends no response type and returns nothing.
                ApiBase.InvokeApiRequest(context, MethodInfo.GetCurrentMethod(), request, null);
            }
            #endregion

            #region Remove
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class RemoveRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid filterId;
            }

            public static void Remove(ApiContext context, RemoveRequest request)
            {
                // Identifies the filter by filterId alone; the request carries no filterSetId.
                ApiBase.InvokeApiRequest(context, MethodInfo.GetCurrentMethod(), request, null);
            }
            #endregion
        }
    }
}
