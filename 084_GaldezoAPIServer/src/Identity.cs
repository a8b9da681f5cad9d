/*
 * Exposes the identity calls of a server API as static wrappers, each passing the caller's
 * ApiContext, a target string looked up from StringResources by a numeric key, and a request
 * object to ApiCall. Calls that expect a reply use ApiCall.Invoke with the response type and cast
 * its result to that type. Modify, Remove and Password.Change use ApiCall.Send and return nothing.
 * The nested request and response classes give the JSON shape of each call. The nested static
 * classes Deployment, Device, Package, Password and Portal group further calls, each with its own
 * request and response types.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
  /// <summary>
  /// Holds no state, so two calls share nothing except the ApiContext the caller passes to both.
  /// </summary>
  public static class Identity
  {
    #region REST API Calls
    /// <summary>
    /// The result of Invoke is cast to AddResponse, so an object of another type would throw
    /// InvalidCastException here, while a null result would come back as null.
    /// </summary>
    public static AddResponse Add(ApiContext context, AddRequest request)
    { return (AddResponse)ApiCall.Invoke(context, StringResources.Get("", 59361), request, typeof(AddResponse), null); }

    /// <summary>
    /// The only top-level call without a request argument; null is passed to Invoke in its place.
    /// </summary>
    public static DomainsResponse Domains(ApiContext context)
    { return (DomainsResponse)ApiCall.Invoke(context, StringResources.Get("", 57550), null, typeof(DomainsResponse), null); }

    public static GetResponse Get(ApiContext context, GetRequest request)
    { return (GetResponse)ApiCall.Invoke(context, StringResources.Get("", 59352), request, typeof(GetResponse), null); }

    public static ListResponse List(ApiContext context, ListRequest request)
    { return (ListResponse)ApiCall.Invoke(context, StringResources.Get("", 57877), request, typeof(ListResponse), null); }

    /// <summary>
    /// Members has two overloads, and the compiler picks one by the request's type: a
    /// MembersRequest lands here and yields MembersResponse.
    /// </summary>
    public static MembersResponse Members(ApiContext context, MembersRequest request)
    { return (MembersResponse)ApiCall.Invoke(context, StringResources.Get("", 58977), request, typeof(MembersResponse), null); }

    /// <summary>
    /// Passing a MembershipsRequest selects this overload, which uses a different resource key and
    /// returns MembershipsResponse with a memberships list instead of members.
    /// </summary>
    public static MembershipsResponse Members(ApiContext context, MembershipsRequest request)
    { return (MembershipsResponse)ApiCall.Invoke(context, StringResources.Get("", 58439), request, typeof(MembershipsResponse), null); }

    /// <summary>
    /// Send takes no response type, so a caller has no reply object to inspect after Modify or
    /// Remove.
    /// </summary>
    public static void Modify(ApiContext context, ModifyRequest request)
    { ApiCall.Send(context, StringResources.Get("", 57688), request, null); }

    public static void Remove(ApiContext context, RemoveRequest request)
    { ApiCall.Send(context, StringResources.Get("", 60290), request, null); }
    #endregion

    #region API Methods
    /// <summary>
    /// Only identity and password carry Required = true; the other fields are optional, and the two
    /// Guid? fields start as null when not set.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class AddRequest : RequestBase
    {
      [JsonProperty(Required = true)]
      public string identity;
      [JsonProperty]
      public string displayName;
      [JsonProperty]
      public string mail;
      [JsonProperty(Required = true)]
      public string password;
      [JsonProperty]
      public Guid? identitySourceId;
      [JsonProperty]
      public Guid? roleId;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class AddResponse : ResponseBase
    {
      [JsonProperty]
      public string identity;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class DomainsResponseEntry
    {
      [JsonProperty]
      public string name;
      [JsonProperty]
      public bool authorization;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class DomainsResponse : ResponseBase
    {
      [JsonProperty]
      public bool sso;
      /// <summary>
      /// The @ prefix lets the keyword default serve as the field name; the field's name is
      /// default, without the @.
      /// </summary>
      [JsonProperty]
      public string @default;
      /// <summary>
      /// Starts as an empty list, so a newly built DomainsResponse never holds a null domains list.
      /// </summary>
      [JsonProperty]
      public List<DomainsResponseEntry> domains = new List<DomainsResponseEntry>();
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class GetRequest : RequestBase
    {
      [JsonProperty]
      public string identity;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class GetResponse : ResponseBase
    {
      [JsonProperty]
      public string id;
      [JsonProperty]
      public IdentityType type;
      [JsonProperty]
      public string name;
      [JsonProperty]
      public string displayName;
      /// <summary>
      /// Uses the same JsonIdentityBase type as the entries of MembersResponse and
      /// MembershipsResponse.
      /// </summary>
      [JsonProperty]
      public JsonIdentityBase manager;
      [JsonProperty]
      public string company;
      [JsonProperty]
      public string department;
      [JsonProperty]
      public string jobTitle;
      [JsonProperty]
      public string phone;
      [JsonProperty]
      public string mobile;
      [JsonProperty]
      public string fax;
      [JsonProperty]
      public string mail;
      [JsonProperty]
      public string street;
      [JsonProperty]
      public string postalCode;
      [JsonProperty]
      public string city;
      [JsonProperty]
      public string country;
      [JsonProperty]
      public Guid? identitySourceId;
      /// <summary>
      /// Both lists start empty, so a new GetResponse has non-null groups and members.
      /// </summary>
      [JsonProperty]
      public List<string> groups = new List<string>();
      [JsonProperty]
      public List<string> members = new List<string>();
    }

    /// <summary>
    /// Derives from List.Request, as MembersRequest and MembershipsRequest do, whereas the list
    /// requests in the sub-modules derive from RequestBase directly.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ListRequest : List.Request
    {
      /// <summary>
      /// The five bool flags default to false, so each flag a caller does not set is sent as false.
      /// </summary>
      [JsonProperty]
      public bool users;
      [JsonProperty]
      public bool groups;
      [JsonProperty]
      public bool devices;
      [JsonProperty]
      public bool collections;
      [JsonProperty]
      public bool contacts;
      [JsonProperty]
      public string text;
      [JsonProperty]
      public Guid? zoneId;
      [JsonProperty]
      public Guid? identitySource;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ListResponseEntry
    {
      [JsonProperty]
      public IdentityType type;
      [JsonProperty]
      public string id;
      [JsonProperty]
      public string name;
      [JsonProperty]
      public string displayName;
      [JsonProperty]
      public string jobTitle;
      [JsonProperty]
      public string company;
      [JsonProperty]
      public string mail;
      [JsonProperty]
      public string phone;
      [JsonProperty]
      public string mobile;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ListResponse : ResponseBase
    {
      /// <summary>
      /// count is a separate field from identities, and nothing here keeps it equal to
      /// identities.Count.
      /// </summary>
      [JsonProperty]
      public int count;
      [JsonProperty]
      public List<ListResponseEntry> identities = new List<ListResponseEntry>();
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class MembersRequest : List.Request
    {
      [JsonProperty]
      public string identity;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class MembersResponse : ResponseBase
    {
      [JsonProperty]
      public int count;
      [JsonProperty]
      public List<JsonIdentityBase> members = new List<JsonIdentityBase>();
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class MembershipsRequest : List.Request
    {
      [JsonProperty]
      public string identity;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class MembershipsResponse : ResponseBase
    {
      [JsonProperty]
      public int count;
      [JsonProperty]
      public List<JsonIdentityBase> memberships = new List<JsonIdentityBase>();
    }

    /// <summary>
    /// Only identity carries Required = true; displayName, password and mail are optional.
    /// Password.ChangeRequest also sends a password but adds oldPassword.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ModifyRequest : RequestBase
    {
      [JsonProperty(Required = true)]
      public string identity;
      [JsonProperty]
      public string displayName;
      [JsonProperty]
      public string password;
      [JsonProperty]
      public string mail;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class RemoveRequest : RequestBase
    {
      [JsonProperty(Required = true)]
      public string identity;
    }
    #endregion

    #region Sub Modules
    /// <summary>
    /// Inside this class the names ListRequest, ListResponse and ListResponseEntry refer to the
    /// nested types below, hiding the Identity-level types of the same name. Code outside must
    /// qualify them, for example as Identity.Deployment.ListRequest.
    /// </summary>
    public static class Deployment
    {
      #region REST API Calls
      public static ListResponse List(ApiContext context, ListRequest request)
      { return (ListResponse)ApiCall.Invoke(context, StringResources.Get("", 63175), request, typeof(ListResponse), null); }
      #endregion

      #region API Methods
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListRequest : RequestBase
      {
        [JsonProperty]
        public string identity;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponseEntry
      {
        [JsonProperty]
        public Guid deploymentId;
        [JsonProperty]
        public string name;
        [JsonProperty]
        public bool inherited;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponse : ResponseBase
      {
        [JsonProperty]
        public List<ListResponseEntry> deployments = new List<ListResponseEntry>();
      }
      #endregion
    }

    /// <summary>
    /// Uses the same name hiding as Deployment. Its entries carry deviceId and name but no
    /// inherited flag, unlike the Deployment and Package entries.
    /// </summary>
    public static class Device
    {
      #region REST API Calls
      public static ListResponse List(ApiContext context, ListRequest request)
      { return (ListResponse)ApiCall.Invoke(context, StringResources.Get("", 59631), request, typeof(ListResponse), null); }
      #endregion

      #region API Methods
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListRequest : RequestBase
      {
        [JsonProperty]
        public string identity;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponseEntry
      {
        [JsonProperty]
        public Guid deviceId;
        [JsonProperty]
        public string name;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponse : ResponseBase
      {
        [JsonProperty]
        public List<ListResponseEntry> devices = new List<ListResponseEntry>();
      }
      #endregion
    }

    /// <summary>
    /// Same layout as Deployment, with entries that also carry an icon as a nullable Guid.
    /// </summary>
    public static class Package
    {
      #region REST API Calls
      public static ListResponse List(ApiContext context, ListRequest request)
      { return (ListResponse)ApiCall.Invoke(context, StringResources.Get("", 60475), request, typeof(ListResponse), null); }
      #endregion

      #region API Methods
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListRequest : RequestBase
      {
        [JsonProperty]
        public string identity;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponseEntry
      {
        [JsonProperty]
        public Guid packageId;
        [JsonProperty]
        public string name;
        [JsonProperty]
        public Guid? icon;
        [JsonProperty]
        public bool inherited;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponse : ResponseBase
      {
        [JsonProperty]
        public List<ListResponseEntry> packages = new List<ListResponseEntry>();
      }
      #endregion
    }

      /// <summary>
      /// Exposes only Change, sent through ApiCall.Send, so no reply object is returned.
      /// </summary>
      public static class Password
    {
      #region REST API Calls
      public static void Change(ApiContext context, ChangeRequest request)
      { ApiCall.Send(context, StringResources.Get("", 57777), request, null); }
      #endregion

      #region API Methods
      /// <summary>
      /// No field here carries Required = true, unlike identity in ModifyRequest and RemoveRequest.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ChangeRequest : RequestBase
      {
        [JsonProperty]
        public string identity;
        [JsonProperty]
        public string password;
        [JsonProperty]
        public string oldPassword;
      }
      #endregion
    }

      public static class Portal
    {
      #region REST API Calls
      /// <summary>
      /// Passes typeof(ResponseBase) and returns Invoke's result without a cast. It is the only
      /// call in this class that returns the base response type.
      /// </summary>
      public static ResponseBase Reset(ApiContext context, ResetRequest request)
      { return ApiCall.Invoke(context, StringResources.Get("", 62260), request, typeof(ResponseBase), null); }
      #endregion

      #region API Methods
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ResetRequest : RequestBase
      {
        /// <summary>
        /// identity carries Required = true, while packages and config default to false when the
        /// caller leaves them unset.
        /// </summary>
        [JsonProperty(Required = true)]
        public string identity;
        [JsonProperty]
        public bool packages;
        [JsonProperty]
        public bool config;
      }
      #endregion
    }
    #endregion
  }
}
