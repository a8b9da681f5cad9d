/*
 * Declares the request and response shapes for category operations, and the static entry points
 * that send them: add, get, list, modify, remove, and listing the packages in a category. Each
 * entry point passes its ApiContext and request object straight to Method<T>.Call, or to
 * Method.Call when no response body comes back, and returns that result. The types hold fields
 * only, marked for opt-in JSON serialization. Requests build on RequestBase or List.Request,
 * responses on ResponseBase, and list entry types derive from nothing.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
  public static class Category
  {
    /// <summary>
    /// The caller supplies no id; the new category's Guid comes back in AddResponse.categoryId.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class AddRequest : RequestBase
    {
      [JsonProperty]
      public string name;

      [JsonProperty]
      public string description;

      [JsonProperty]
      public string color;

      [JsonProperty]
      public Guid? icon;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class AddResponse : ResponseBase
    {
      [JsonProperty]
      public Guid categoryId;
    }

    /// <summary>
    /// Returns whatever Method&lt;AddResponse&gt;.Call produces for this context and request; no
    /// field of the request is checked here before the call.
    /// </summary>
    public static AddResponse Add( ApiContext context, AddRequest request )
    {
      return Method<AddResponse>.Call( context, request );
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class GetRequest : RequestBase
    {
      [JsonProperty(Required = true)]
      public Guid categoryId;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class GetResponse : ResponseBase
    {
      [JsonProperty]
      public string name;

      [JsonProperty]
      public string description;

      [JsonProperty]
      public string color;

      [JsonProperty]
      public Guid? icon;

      [JsonProperty]
      public string iconFile;
    }

    public static GetResponse Get( ApiContext context, GetRequest request )
    {
      return Method<GetResponse>.Call( context, request );
    }

    /// <summary>
    /// Adds a free text field to whatever List.Request already carries.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ListRequest : List.Request
    {
      [JsonProperty]
      public string text;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ListResponseEntry
    {
      [JsonProperty]
      public Guid categoryId;

      [JsonProperty]
      public string name;

      [JsonProperty]
      public string description;

      [JsonProperty]
      public string color;

      [JsonProperty]
      public Guid? icon;
    }

    /// <summary>
    /// Nothing here ties count to categories.Count, so the two are filled independently. The list
    /// starts empty rather than null, so reading categories never meets null unless it is
    /// reassigned.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ListResponse : ResponseBase
    {
      [JsonProperty]
      public int count;

      [JsonProperty]
      public List<ListResponseEntry> categories = new List<ListResponseEntry>();
    }

    public static ListResponse List( ApiContext context, ListRequest request )
    {
      return Method<ListResponse>.Call( context, request );
    }

    /// <summary>
    /// Only categoryId is flagged Required, so the other fields may be left null. icon is typed
    /// string here, not Guid? as in AddRequest and GetResponse.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ModifyRequest : RequestBase
    {
      [JsonProperty(Required = true)]
      public Guid categoryId;

      [JsonProperty]
      public string name;

      [JsonProperty]
      public string description;

      [JsonProperty]
      public string color;

      [JsonProperty]
      public string icon;
    }

    /// <summary>
    /// Uses the non-generic Method.Call, so the caller gets no response object back.
    /// </summary>
    public static void Modify( ApiContext context, ModifyRequest request )
    {
      Method.Call( context, request );
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class RemoveRequest : RequestBase
    {
      [JsonProperty(Required = true)]
      public Guid categoryId;
    }

    public static void Remove( ApiContext context, RemoveRequest request )
    {
      Method.Call( context, request );
    }

    /// <summary>
    /// Groups the call that lists the packages under one category, named by the required
    /// categoryId.
    /// </summary>
    public static class Package
    {
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid categoryId;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponseEntry
      {
        [JsonProperty]
        public Guid packageId;

        [JsonProperty]
        public Guid? icon;

        [JsonProperty]
        public string name;
      }

      /// <summary>
      /// Has no count field, unlike Category.ListResponse; packages starts as an empty list rather
      /// than null.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponse : ResponseBase
      {
        [JsonProperty]
        public List<ListResponseEntry> packages = new List<ListResponseEntry>();
      }

      public static ListResponse List( ApiContext context, ListRequest request )
      {
        return Method<ListResponse>.Call( context, request );
      }
    }
  }
}
