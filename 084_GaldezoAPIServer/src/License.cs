/*
 * Wraps the license calls in the same way: each static method passes the ApiContext, a target
 * string from StringResources and the request to ApiCall. Add, Get and List use Invoke and cast
 * the result to their response type, while Modify and Remove use Send. Add and Modify requests
 * hold nullable type, unit, count and enforce fields, so a caller can leave them unset.
 * GetResponse and ListResponseEntry carry the same values as plain, non-nullable types. The nested
 * Entity class adds, lists and removes entities of a license by pairing a licenseId with an
 * entityId.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
  public static class License
  {
    #region REST API Calls
    /// <summary>
    /// Returns an AddResponse whose licenseId starts as null. That Guid is the one GetRequest,
    /// ModifyRequest, RemoveRequest and the Entity requests take.
    /// </summary>
    public static AddResponse Add(ApiContext context, AddRequest request)
    { return (AddResponse)ApiCall.Invoke(context, StringResources.Get("", 59242), request, typeof(AddResponse), null); }

    public static GetResponse Get(ApiContext context, GetRequest request)
    { return (GetResponse)ApiCall.Invoke(context, StringResources.Get("", 63739), request, typeof(GetResponse), null); }

    public static ListResponse List(ApiContext context, ListRequest request)
    { return (ListResponse)ApiCall.Invoke(context, StringResources.Get("", 57555), request, typeof(ListResponse), null); }

    public static void Modify(ApiContext context, ModifyRequest request)
    { ApiCall.Send(context, StringResources.Get("", 57861), request, null); }

    public static void Remove(ApiContext context, RemoveRequest request)
    { ApiCall.Send(context, StringResources.Get("", 63635), request, null); }
    #endregion

    #region API Methods
    /// <summary>
    /// Only name carries Required = true; every other field is optional.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class AddRequest : RequestBase
    {
      [JsonProperty(Required = true)]
      public string name;
      [JsonProperty]
      public string description;
      [JsonProperty]
      public LicenseType? type;
      [JsonProperty]
      public LicenseUnit? unit;
      [JsonProperty]
      public int? count;
      /// <summary>
      /// cost is a string in every license type here, in both requests and responses.
      /// </summary>
      [JsonProperty]
      public string cost;
      [JsonProperty]
      public bool? enforce;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class AddResponse : ResponseBase
    {
      [JsonProperty]
      public Guid? licenseId;
    }

    /// <summary>
    /// licenseId is a plain Guid, so it always has a value when sent, unlike the nullable id in
    /// AddResponse.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class GetRequest : RequestBase
    {
      [JsonProperty(Required = true)]
      public Guid licenseId;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class GetResponse : ResponseBase
    {
      [JsonProperty]
      public string name;
      [JsonProperty]
      public string description;
      [JsonProperty]
      public LicenseType type;
      [JsonProperty]
      public LicenseUnit unit;
      [JsonProperty]
      public int count;
      [JsonProperty]
      public string cost;
      [JsonProperty]
      public bool enforce;
    }

    /// <summary>
    /// Adds only a text field to what List.Request already holds.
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
      public Guid licenseId;
      [JsonProperty]
      public string name;
      [JsonProperty]
      public LicenseType type;
      [JsonProperty]
      public LicenseUnit unit;
      [JsonProperty]
      public int count;
      [JsonProperty]
      public string cost;
      [JsonProperty]
      public bool enforce;
    }

    /// <summary>
    /// count is separate from licenses, and nothing here keeps it equal to licenses.Count.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ListResponse : ResponseBase
    {
      [JsonProperty]
      public int count;
      [JsonProperty]
      public List<ListResponseEntry> licenses = new List<ListResponseEntry>();
    }

    /// <summary>
    /// Only licenseId carries Required = true. The other fields mirror AddRequest, with nullable
    /// type, unit, count and enforce, so a caller can leave any of them unset.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ModifyRequest : RequestBase
    {
      [JsonProperty(Required = true)]
      public Guid licenseId;
      [JsonProperty]
      public string name;
      [JsonProperty]
      public string description;
      [JsonProperty]
      public LicenseType? type;
      [JsonProperty]
      public LicenseUnit? unit;
      [JsonProperty]
      public int? count;
      [JsonProperty]
      public string cost;
      [JsonProperty]
      public bool? enforce;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class RemoveRequest : RequestBase
    {
      [JsonProperty(Required = true)]
      public Guid licenseId;
    }
    #endregion

    #region Sub Modules
    /// <summary>
    /// Inside this class AddRequest, ListRequest, ListResponse and RemoveRequest refer to the
    /// nested types below, hiding License's types of the same names. Add and Remove both need the
    /// same licenseId and entityId pair.
    /// </summary>
    public static class Entity
    {
      #region REST API Calls
      public static void Add(ApiContext context, AddRequest request)
      { ApiCall.Send(context, StringResources.Get("", 58850), request, null); }

      public static ListResponse List(ApiContext context, ListRequest request)
      { return (ListResponse)ApiCall.Invoke(context, StringResources.Get("", 57956), request, typeof(ListResponse), null); }

      public static void Remove(ApiContext context, RemoveRequest request)
      { ApiCall.Send(context, StringResources.Get("", 57817), request, null); }
      #endregion

      #region API Methods
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class AddRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid licenseId;
        [JsonProperty(Required = true)]
        public Guid entityId;
      }

      /// <summary>
      /// Derives from RequestBase rather than List.Request and takes only the required licenseId.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid licenseId;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponseEntry
      {
        [JsonProperty]
        public Guid entityId;
        [JsonProperty]
        public string name;
        [JsonProperty]
        public Guid? icon;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponse : ResponseBase
      {
        /// <summary>
        /// Starts as an empty list, so a new ListResponse never holds a null entities list.
        /// </summary>
        [JsonProperty]
        public List<ListResponseEntry> entities = new List<ListResponseEntry>();
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class RemoveRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid licenseId;
        [JsonProperty(Required = true)]
        public Guid entityId;
      }
      #endregion
    }
    #endregion
  }
}
