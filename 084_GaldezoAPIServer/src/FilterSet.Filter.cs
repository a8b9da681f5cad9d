/*
 * Wraps the Filter.Add, Filter.Get, Filter.List, Filter.Modify and Filter.Remove calls, nested
 * inside FilterSet. Add and List are keyed by a filterSetId, while Get, Modify and Remove address
 * one filter by filterId. Add, Get and List pass Invoker.Send the call name, the request and the
 * response type, then cast the result. Modify and Remove use the Send form without a response type
 * and return nothing. Each attribute class repeats name, type, link and data, and the Get and List
 * forms add an entity dictionary.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
  public static partial class FilterSet
  {
    public static class Filter
    {
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class AddRequestAttribute
      {
        [JsonProperty]
        public string                 name;

        [JsonProperty]
        public string                 type;

        [JsonProperty]
        public Guid?                  link;

        /// <summary>
        /// Values are typed as object, so a single dictionary can mix values of different kinds
        /// under string keys.
        /// </summary>
        [JsonProperty]
        public Dictionary<string, object> data;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class AddRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid                   filterSetId;

        [JsonProperty(Required = true)]
        public String                 type;

        [JsonProperty(Required = true)]
        public string                 value;

        [JsonProperty]
        public String                 data;

        /// <summary>
        /// Because operator is a C# keyword, the field is named filterOperator and mapped back to
        /// the JSON name operator. The Get, List and Modify classes use the same mapping.
        /// </summary>
        [JsonProperty(Name = "operator", Required = true)]
        public FilterOperator         filterOperator;

        /// <summary>
        /// Neither Required nor initialised, so a request built without attributes carries null
        /// here.
        /// </summary>
        [JsonProperty]
        public List<AddRequestAttribute> attributes;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class AddResponse : API.Common.ResponseBase
      {
        [JsonProperty]
        public Guid                     filterId;
      }

      public static AddResponse Add(ApiContext context, AddRequest request)
      {
        return (AddResponse)Invoker.Send(context, "Filter.Add", request, typeof(AddResponse));
      }
      
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class GetResponseAttribute
      {
        [JsonProperty]
        public string                 name;

        [JsonProperty]
        public string                 type;

        [JsonProperty]
        public Guid?                  link;

        [JsonProperty]
        public Dictionary<string, object> data;

        [JsonProperty]
        public Dictionary<string, object> entity;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class GetResponse : API.Common.ResponseBase
      {
        [JsonProperty]
        public String                 type;

        [JsonProperty]
        public string                 value;

        [JsonProperty]
        public String                 data;

        [JsonProperty(Name = "operator")]
        public FilterOperator         filterOperator;

        /// <summary>
        /// Initialised empty so a new GetResponse never starts with a null attributes list.
        /// ListResponseEntry and ListResponse do the same for their lists.
        /// </summary>
        [JsonProperty]
        public List<GetResponseAttribute> attributes = new List<GetResponseAttribute>();
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class GetRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid                   filterId;
      }

      public static GetResponse Get(ApiContext context, GetRequest request)
      {
        return (GetResponse)Invoker.Send(context, "Filter.Get", request, typeof(GetResponse));
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponseAttribute
      {
        [JsonProperty]
        public string                 name;

        [JsonProperty]
        public string                 type;

        [JsonProperty]
        public Guid?                  link;

        [JsonProperty]
        public Dictionary<string, object> data;

        [JsonProperty]
        public Dictionary<string, object> entity;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponseEntry
      {
        [JsonProperty]
        public Guid                   filterId;

        [JsonProperty]
        public String                 type;

        [JsonProperty]
        public string                 value;

        [JsonProperty]
        public String                 data;

        [JsonProperty(Name = "operator")]
        public FilterOperator         filterOperator;

        [JsonProperty]
        public List<ListResponseAttribute> attributes = new List<ListResponseAttribute>();
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponse : API.Common.ResponseBase
      {
        [JsonProperty]
        public List<ListResponseEntry> filters = new List<ListResponseEntry>();
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid                   filterSetId;
      }

      public static ListResponse List(ApiContext context, ListRequest request)
      {
        return (ListResponse)Invoker.Send(context, "Filter.List", request, typeof(ListResponse));
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ModifyRequestAttribute
      {
        [JsonProperty]
        public string                 name;

        [JsonProperty]
        public string                 type;

        [JsonProperty]
        public Guid?                  link;

        [JsonProperty]
        public Dictionary<string, object> data;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ModifyRequest : RequestBase
      {
        /// <summary>
        /// Not flagged Required, unlike the filterId of GetRequest and RemoveRequest. If left
        /// unset, it holds Guid.Empty.
        /// </summary>
        [JsonProperty]
        public Guid                   filterId;

        [JsonProperty]
        public String                 type;

        [JsonProperty]
        public string                 value;

        [JsonProperty]
        public String                 data;

        /// <summary>
        /// Nullable here, while the operator of AddRequest is a required non-nullable enum. This
        /// lets a Modify leave the operator null. The string fields and the attribute list can
        /// likewise stay null.
        /// </summary>
        [JsonProperty(Name = "operator")]
        public FilterOperator?        filterOperator;

        /// <summary>
        /// Reuses AddRequestAttribute, so modified attributes carry the same name, type, link and
        /// data fields as on Add.
        /// </summary>
        [JsonProperty]
        public List<AddRequestAttribute> attributes;
      }

      public static void Modify(ApiContext context, ModifyRequest request)
      {
        // No response type is passed and nothing is returned to the caller. Remove below follows
        // the same pattern.
        Invoker.Send(context, "Filter.Modify", request);
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class RemoveRequest : RequestBase
      {
        /// <summary>
        /// Flagged Required, yet an instance whose filterId is never assigned holds Guid.Empty.
        /// </summary>
        [JsonProperty(Required = true)]
        public Guid                   filterId;
      }

      public static void Remove(ApiContext context, RemoveRequest request)
      {
        Invoker.Send(context, "Filter.Remove", request);
      }
    }
  }
}
