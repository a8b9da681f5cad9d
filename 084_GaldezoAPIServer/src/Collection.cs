/*
 * Declares the request and response shapes for collection operations, and the static entry points
 * that send them: add, get, list, modify, refresh, remove and wake. Under Member it also covers
 * adding, removing and listing the entities in a collection. Each entry point passes its
 * ApiContext and request straight to Method<T>.Call, or to Method.Call when nothing is returned,
 * so everything the operations do happens behind those calls. Refresh and Wake both answer with a
 * taskId Guid rather than collection data. Requests build on RequestBase or List.Request,
 * responses on ResponseBase, and list entry types derive from nothing.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
  public static class Collection
  {
    /// <summary>
    /// type and name are flagged Required. scheduled and incremental are plain bool, so when they
    /// are not set they keep their default of false.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class AddRequest : RequestBase
    {
      [JsonProperty(Required = true)]
      public CollectionType type;

      [JsonProperty(Required = true)]
      public string name;

      [JsonProperty]
      public string description;

      [JsonProperty]
      public bool scheduled;

      [JsonProperty]
      public bool incremental;
    }

    /// <summary>
    /// collectionId is nullable here, unlike the plain Guid in Category.AddResponse, so a response
    /// can carry no id.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class AddResponse : ResponseBase
    {
      [JsonProperty]
      public Guid? collectionId;
    }

    public static AddResponse Add( ApiContext context, AddRequest request )
    {
      return Method<AddResponse>.Call( context, request );
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class GetRequest : RequestBase
    {
      [JsonProperty]
      public Guid collectionId;
    }

    /// <summary>
    /// refreshed is nullable, so the response can carry no time at all. stale is a separate flag
    /// and is not computed from refreshed in this type.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class GetResponse : ResponseBase
    {
      [JsonProperty]
      public CollectionType type;

      [JsonProperty]
      public string name;

      [JsonProperty]
      public string description;

      [JsonProperty]
      public bool scheduled;

      [JsonProperty]
      public bool incremental;

      [JsonProperty]
      public DateTime? refreshed;

      [JsonProperty]
      public bool stale;
    }

    public static GetResponse Get( ApiContext context, GetRequest request )
    {
      return Method<GetResponse>.Call( context, request );
    }

    /// <summary>
    /// Declares no fields of its own; everything it sends comes from List.Request.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ListRequest : List.Request
    {
    }

    /// <summary>
    /// Repeats the fields of GetResponse and adds collectionId, so each listed collection can be
    /// addressed in later calls.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ListResponseEntry
    {
      [JsonProperty]
      public Guid collectionId;

      [JsonProperty]
      public CollectionType type;

      [JsonProperty]
      public string name;

      [JsonProperty]
      public string description;

      [JsonProperty]
      public bool scheduled;

      [JsonProperty]
      public bool incremental;

      [JsonProperty]
      public DateTime? refreshed;

      [JsonProperty]
      public bool stale;
    }
      
    /// <summary>
    /// count and collections are filled independently, and nothing here ties one to the other.
    /// collections starts empty rather than null.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ListResponse : ResponseBase
    {
      [JsonProperty]
      public int count;

      [JsonProperty]
      public List<ListResponseEntry> collections = new List<ListResponseEntry>();
    }

    public static ListResponse List( ApiContext context, ListRequest request )
    {
      return Method<ListResponse>.Call( context, request );
    }

    /// <summary>
    /// scheduled and incremental are bool? here, unlike the plain bool in AddRequest, so a request
    /// can leave them null instead of sending false. name and description can also be null; only
    /// collectionId is flagged Required.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ModifyRequest : RequestBase
    {
      [JsonProperty(Required = true)]
      public Guid collectionId;

      [JsonProperty]
      public string name;

      [JsonProperty]
      public string description;

      [JsonProperty]
      public bool? scheduled;

      [JsonProperty]
      public bool? incremental;
    }

    public static void Modify( ApiContext context, ModifyRequest request )
    {
      Method.Call( context, request );
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class RefreshRequest : RequestBase
    {
      [JsonProperty(Required = true)]
      public Guid collectionId;
    }

    /// <summary>
    /// Refresh answers with a taskId Guid and no collection fields; refreshed and stale are read
    /// through Get or List.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class RefreshResponse : ResponseBase
    {
      [JsonProperty]
      public Guid taskId;
    }

    public static RefreshResponse Refresh( ApiContext context, RefreshRequest request )
    {
      return Method<RefreshResponse>.Call( context, request );
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class RemoveRequest : RequestBase
    {
      [JsonProperty(Required = true)]
      public Guid collectionId;
    }

    public static void Remove( ApiContext context, RemoveRequest request )
    {
      Method.Call( context, request );
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class WakeRequest : RequestBase
    {
      [JsonProperty(Required = true)]
      public Guid collectionId;
    }

    /// <summary>
    /// Has the same shape as RefreshResponse: a single taskId Guid.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class WakeResponse : ResponseBase
    {
      [JsonProperty]
      public Guid taskId;
    }

    public static WakeResponse Wake( ApiContext context, WakeRequest request )
    {
      return Method<WakeResponse>.Call( context, request );
    }

    /// <summary>
    /// Add and Remove take one CollectionMemberType for the whole members list. Every Guid in a
    /// single call is therefore treated as that one type, and entities of two types need two calls.
    /// </summary>
    public static class Member
    {
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class AddRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid collectionId;

        [JsonProperty(Required = true)]
        public CollectionMemberType type;

        [JsonProperty(Required = true)]
        public List<Guid> members;
      }

      /// <summary>
      /// No response body: Method.Call is used, and nothing is returned to the caller.
      /// </summary>
      public static void Add( ApiContext context, AddRequest request )
      {
        Method.Call( context, request );
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class RemoveRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid collectionId;

        [JsonProperty(Required = true)]
        public CollectionMemberType type;

        [JsonProperty(Required = true)]
        public List<Guid> members;
      }

      public static void Remove( ApiContext context, RemoveRequest request )
      {
        Method.Call( context, request );
      }

      /// <summary>
      /// Every field is nullable, including the skip and take counts, so a request may set any
      /// subset of them or none.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListRequest : RequestBase
      {
        [JsonProperty]
        public Guid? collectionId;

        [JsonProperty]
        public CollectionMemberType? type;

        [JsonProperty]
        public int? skip;

        [JsonProperty]
        public int? take;
      }

      /// <summary>
      /// Each entry carries its own type, so one response can hold entries of different
      /// CollectionMemberType values alongside each entity's Guid and name.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponseEntry
      {
        [JsonProperty]
        public CollectionMemberType type;

        [JsonProperty]
        public Guid entityId;

        [JsonProperty]
        public string name;
      }

      /// <summary>
      /// Has no count field, unlike Collection.ListResponse; members starts as an empty list rather
      /// than null.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponse : ResponseBase
      {
        [JsonProperty]
        public List<ListResponseEntry> members = new List<ListResponseEntry>();
      }

      /// <summary>
      /// Returns the ListResponse that Method&lt;ListResponse&gt;.Call produces; the request's
      /// optional skip and take are passed on unchanged.
      /// </summary>
      public static ListResponse List( ApiContext context, ListRequest request )
      {
        return Method<ListResponse>.Call( context, request );
      }
    }
  }
}
