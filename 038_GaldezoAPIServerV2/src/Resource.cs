/*
 * Wraps the resource endpoints of the server API: each static method hands its request object to
 * ApiContext.Invoke with a fixed endpoint path and returns the result typed as its paired response
 * class. Template returns setting descriptors for one resource, Create submits items with their
 * settings and entitlements and gets back a task id per item, Get reads one resource, and List and
 * Updates take a connector id and return a count with a list of entries. Create calls a V2 path
 * and the others call V1. A template setting carries the same id, value and checked fields that a
 * create setting sends.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.Logger;

namespace Galdezo.API.Server.V2
{
  /// <summary>
  /// The methods add no checks of their own, so any validation or error handling comes from Invoke
  /// and the response types.
  /// </summary>
  public static class Resource
  {
    /// <summary>
    /// Asks for the setting template of one resource, and packageId is nullable so the request can
    /// leave it out.
    /// </summary>
    [JsonObject] public class ConfigRequest : RequestBase
    {
      [JsonProperty(Required = true)] public string resourceId;
      [JsonProperty] public Guid? packageId = null;
    }

    /// <summary>
    /// One setting descriptor from the template call: items is left out of the JSON when empty, and
    /// checkable, checked and readOnly all default to false.
    /// </summary>
    [JsonObject] public class ConfigResponseSetting
    {
      [JsonProperty] public bool checkable = false;
      [JsonProperty] public bool @checked = false;
      [JsonProperty] public string description;
      [JsonProperty] public string id;
      [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)] public string[] items = null;
      [JsonProperty] public string name;
      [JsonProperty] public bool readOnly = false;
      [JsonProperty] public string tab;
      [JsonProperty] public string type;
      [JsonProperty] public string validate;
      [JsonProperty] public string validateError;
      [JsonProperty] public string value;
    }

    [JsonObject] public class ConfigResponse : ResponseBase
    {
      [JsonProperty] public List<ConfigResponseSetting> settings;
    }

    public static ConfigResponse Template(ApiContext context, ConfigRequest request)
    {
      return context.Invoke<ConfigResponse>("Resource/V1/Template", request);
    }

    /// <summary>
    /// Both id and value are required, so each submitted setting must carry a value even when only
    /// its checked flag matters.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)] public class CreateRequestSetting
    {
      [JsonProperty(Required = true)] public string id;
      [JsonProperty] public bool @checked = false;
      [JsonProperty(Required = true)] public string value;
    }

    /// <summary>
    /// One resource to create, where only resourceId is required and packageId, name and settings
    /// may stay null.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)] public class CreateRequestItem
    {
      [JsonProperty(Required = true)] public string resourceId;
      [JsonProperty] public Guid? packageId = null;
      [JsonProperty] public string name = null;
      [JsonProperty] public CreateRequestSetting[] settings = null;
    }

    /// <summary>
    /// With the defaults, type is Default, entitlements are not synced, and update and commit are
    /// both true, so a request that fills in only items asks for both.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)] public class CreateRequest : List.Request
    {
      [JsonProperty] public CreateRequestItem[] items = null;
      [JsonProperty] public CreateRequestEntitlement[] entitlements = null;
      [JsonProperty] public ConnectorPackageType type = ConnectorPackageType.Default;
      [JsonProperty] public bool syncEntitlements = false;
      [JsonProperty] public bool update = true;
      [JsonProperty] public bool commit = true;
    }

    /// <summary>
    /// Here identity is a plain string, while Common.Entitlement holds an Identity object, and
    /// publish defaults to Once.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)] public class CreateRequestEntitlement
    {
      [JsonProperty] public string identity;
      [JsonProperty] public Common.EntitlementEvents events = null;
      [JsonProperty] public Common.EntitlementIcons icons = null;
      [JsonProperty] public bool approver = false;
      [JsonProperty] public EntitlementPublishType publish = EntitlementPublishType.Once;
    }

    /// <summary>
    /// Because it derives from ResponseBase, each created item carries its own response fields
    /// besides the outer response's.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)] public class CreateResponseItem : ResponseBase
    {
      [JsonProperty] public string resourceId;
      [JsonProperty] public Guid taskId;
    }

    [JsonObject(MemberSerialization.OptIn)] public class CreateResponse : ResponseBase
    {
      [JsonProperty] public List<CreateResponseItem> items;
    }

    /// <summary>
    /// This is the only call in this class that uses a V2 endpoint path.
    /// </summary>
    public static CreateResponse Create(ApiContext context, CreateRequest request)
    {
      return context.Invoke<CreateResponse>("Resource/V2/Create", request);
    }

    [JsonObject(MemberSerialization.OptIn)] public class GetRequest : List.Request
    {
      [JsonProperty(Required = true)] public string resourceId;
    }

    /// <summary>
    /// Holds the same fields as ListResponseEntry except resourceId, which the caller already sent
    /// in the request.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)] public class GetResponse : ResponseBase
    {
      [JsonProperty] public string name;
      [JsonProperty] public ResourceState state;
      [JsonProperty] public string type;
      [JsonProperty] public string manufacturer;
      [JsonProperty] public string version;
      [JsonProperty] public DateTime? releaseDate;
    }

    /// <summary>
    /// Reads one resource, named by request.resourceId, through the V1 get endpoint.
    /// </summary>
    public static GetResponse Get(ApiContext context, GetRequest request)
    {
      return context.Invoke<GetResponse>("Resource/V1/Get", request);
    }

    [JsonObject(MemberSerialization.OptIn)] public class ListRequest : List.Request
    {
      [JsonProperty(Required = true)] public Guid connectorId;
    }

    [JsonObject(MemberSerialization.OptIn)] public class ListResponseEntry
    {
      [JsonProperty] public string resourceId;
      [JsonProperty] public string name;
      [JsonProperty] public ResourceState state;
      [JsonProperty] public string type;
      [JsonProperty] public string manufacturer;
      [JsonProperty] public string version;
      [JsonProperty] public DateTime? releaseDate;
    }

    /// <summary>
    /// count and items start as zero and an empty list, so a response without those keys still
    /// reads as an empty result rather than a null list.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)] public class ListResponse : ResponseBase
    {
      [JsonProperty] public int count = 0;
      [JsonProperty] public List<ListResponseEntry> items = new List<ListResponseEntry>();
    }

    public static ListResponse List(ApiContext context, ListRequest request)
    {
      return context.Invoke<ListResponse>("Resource/V1/List", request);
    }

    /// <summary>
    /// Same shape as ListRequest, a required connectorId, but sent to the updates endpoint.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)] public class UpdatesRequest : List.Request
    {
      [JsonProperty(Required = true)] public Guid connectorId;
    }

    /// <summary>
    /// Each entry pairs a package id and name with a resource id and name, plus a version and
    /// release date, and icon may be null.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)] public class UpdatesResponseEntry
    {
      [JsonProperty] public Guid packageId;
      [JsonProperty] public string packageName;
      [JsonProperty] public Guid? icon;
      [JsonProperty] public string resourceId;
      [JsonProperty] public string resourceName;
      [JsonProperty] public string version;
      [JsonProperty] public DateTime? releaseDate;
    }

    /// <summary>
    /// Uses the same zero and empty-list defaults as ListResponse, so a missing list is never null.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)] public class UpdatesResponse : ResponseBase
    {
      [JsonProperty] public int count = 0;
      [JsonProperty] public List<UpdatesResponseEntry> items = new List<UpdatesResponseEntry>();
    }

    /// <summary>
    /// Fetches the updates listed for request.connectorId through the V1 updates endpoint.
    /// </summary>
    public static UpdatesResponse Updates(ApiContext context, UpdatesRequest request)
    {
      return context.Invoke<UpdatesResponse>("Resource/V1/Updates", request);
    }
  }
}
