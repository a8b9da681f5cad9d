/*
 * Typed client calls for per-entity server operations: actions, attributes, filters, licenses,
 * privileges, ratings, roles, variables and saved views. Each nested static class pairs JSON
 * request and response classes with static methods that pass a call-name string, the request
 * object and, where a reply is read, the expected response type to ApiContext.request. That
 * method's result is cast with `as`, so a reply that is not the requested type comes back as null
 * rather than throwing. Methods returning void call the two-argument overload and discard anything
 * it returns. Nothing is cached or shared between calls; the ApiContext passed in carries all
 * state.
 */
namespace Galdezo.API.Server.V2
{
  using Galdezo.API.Server.V2.Common;
  using Galdezo.Json;
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// Pure namespace holder: it has no fields or state, and every member is a nested static class
  /// grouping one area of entity operations.
  /// </summary>
  public static class Entity
  {
    public static class Action
    {
      /// <summary>
      /// With OptIn, only members carrying JsonProperty belong to the JSON shape, which is why
      /// every field below is marked.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class GetRequest : RequestBase
      {
        /// <summary>
        /// Marked Required, like every entityId in these requests; the Guid default value is all
        /// zeroes, so an unassigned id is still sent as a value rather than being absent.
        /// </summary>
        [JsonProperty(Required = true)]
        public Guid entityId;
        [JsonProperty(Required = true)]
        public ActionSetType type;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class GetResponseEntry
      {
        [JsonProperty]
        public Guid actionId;
        [JsonProperty]
        public Int32 position;
        [JsonProperty]
        public String name;
        [JsonProperty]
        public Boolean enabled;
        [JsonProperty]
        public Boolean ignoreError;
        [JsonProperty]
        public String type;
      }

      /// <summary>
      /// actionSetId is nullable, so a reply can say that no action set exists while ignoreError,
      /// frequency and singleAction still hold their defaults.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class GetResponse : ResponseBase
      {
        [JsonProperty]
        public Guid? actionSetId;
        [JsonProperty]
        public Boolean ignoreError;
        [JsonProperty]
        public ActionSetFrequency frequency;
        [JsonProperty]
        public Boolean singleAction;
        /// <summary>
        /// Starts as an empty list, so an instance built without an actions array holds an empty
        /// list rather than null.
        /// </summary>
        [JsonProperty]
        public List<GetResponseEntry> actions = new List<GetResponseEntry>();
      }

      /// <summary>
      /// The call-name string ends in the group and verb (entity.action.get) that match this class
      /// and method; the same pattern holds for every call string in this file.
      /// </summary>
      public static GetResponse Get(ApiContext context, GetRequest request)
      {
        // The `as` cast yields null instead of throwing if request returns some other type or
        // null.
        return context.request(
          "5bb9e72a6dffdf18bd959b7d.entity.action.get",
          request,
          typeof(GetResponse)
        ) as GetResponse;
      }
    }

    public static class Attribute
    {
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class UnsetRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid entityId;
        [JsonProperty(Required = true)]
        public String name;
      }

      /// <summary>
      /// Sends the request and discards any reply, so callers learn nothing back except what
      /// request itself raises.
      /// </summary>
      public static void Unset(ApiContext context, UnsetRequest request)
      {
        context.request(
          "5bb9e72a6dffdf18bd95a34c.entity.attribute.unset",
          request
        );
      }
    }

    public static class Filter
    {
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class GetRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid entityId;
      }

      /// <summary>
      /// The JSON key "operator" is a C# keyword, so the field is named filterOperator and mapped
      /// back through Name.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class GetResponseFilter
      {
        [JsonProperty]
        public Guid filterId;
        [JsonProperty]
        public string type;
        [JsonProperty]
        public string value;
        [JsonProperty]
        public string data;
        [JsonProperty(Name = "operator")]
        public int filterOperator;
      }

      /// <summary>
      /// A filter set holds its own id and its filters; the outer GetResponse holds a list of these
      /// sets, giving two levels of nesting.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class GetResponseFilterSet
      {
        [JsonProperty]
        public Guid filterSetId;
        [JsonProperty]
        public List<GetResponseFilter> filters = new List<GetResponseFilter>();
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class GetResponse : ResponseBase
      {
        /// <summary>
        /// Mapped to the same "operator" key as GetResponseFilter.filterOperator, but typed as
        /// FilterSetOperator instead of int.
        /// </summary>
        [JsonProperty(Name = "operator")]
        public FilterSetOperator filterSetOperator;
        [JsonProperty]
        public List<GetResponseFilterSet> filterSets = new List<GetResponseFilterSet>();
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ModifyRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid entityId;
        /// <summary>
        /// Nullable, so a modify request can carry only the entityId. Unlike GetResponse, no Name
        /// is given here, so the JSON key is the field name itself.
        /// </summary>
        [JsonProperty]
        public FilterSetOperator? filterSetOperator;
      }

      public static GetResponse Get(ApiContext context, GetRequest request)
      {
        return context.request(
          "5bb9e72a6dffdf18bd95b19c.entity.filter.get",
          request,
          typeof(GetResponse)
        ) as GetResponse;
      }

      /// <summary>
      /// The Modify call in this class returns nothing to the caller, unlike View.Modify, which
      /// asks for a typed reply.
      /// </summary>
      public static void Modify(ApiContext context, ModifyRequest request)
      {
        context.request(
          "5bb9e72a6dffdf18bd95c424.entity.filter.modify",
          request
        );
      }
    }

    public static class License
    {
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid entityId;
      }

      /// <summary>
      /// Each license entry pairs a type and a unit with a count, an Int32 that defaults to 0 when
      /// the reply omits it.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponseEntry
      {
        [JsonProperty]
        public Guid licenseId;
        [JsonProperty]
        public String name;
        [JsonProperty]
        public LicenseType type;
        [JsonProperty]
        public LicenseUnit unit;
        [JsonProperty]
        public Int32 count;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponse : ResponseBase
      {
        [JsonProperty]
        public List<ListResponseEntry> licenses = new List<ListResponseEntry>();
      }

      /// <summary>
      /// Only the entityId is sent; the reply's licenses list starts empty, so a reply with no
      /// array yields zero entries, not null.
      /// </summary>
      public static ListResponse List(ApiContext context, ListRequest request)
      {
        return context.request(
          "5bb9e72a6dffdf18bd95b23c.entity.license.list",
          request,
          typeof(ListResponse)
        ) as ListResponse;
      }
    }

    public static class Privilege
    {
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid entityId;
      }

      /// <summary>
      /// The identity here is a Common.Identity object, while SetRequest and UnsetRequest below
      /// take identity as a plain string.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponseEntry
      {
        [JsonProperty]
        public Common.Identity identity;
        /// <summary>
        /// A raw string array; no default is given, so it stays null when absent, unlike the
        /// initialized response lists.
        /// </summary>
        [JsonProperty]
        public string[] privileges;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponse : ResponseBase
      {
        [JsonProperty]
        public List<ListResponseEntry> privileges = new List<ListResponseEntry>();
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class SetRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid entityId;
        [JsonProperty(Required = true)]
        public string identity;
        /// <summary>
        /// Not marked Required, so a Set request may leave privileges null while entityId and
        /// identity must be supplied.
        /// </summary>
        [JsonProperty]
        public string[] privileges;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class UnsetRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid entityId;
        [JsonProperty(Required = true)]
        public string identity;
      }

      /// <summary>
      /// Returns one entry per identity, each carrying that identity's privilege strings.
      /// </summary>
      public static ListResponse List(ApiContext context, ListRequest request)
      {
        return context.request(
          "5bb9e72a6dffdf18bd959e0f.entity.privilege.list",
          request,
          typeof(ListResponse)
        ) as ListResponse;
      }

      public static void Set(ApiContext context, SetRequest request)
      {
        context.request(
          "5bb9e72a6dffdf18bd95a49d.entity.privilege.set",
          request
        );
      }

      /// <summary>
      /// Needs only the entity and identity; no privilege list is sent with an unset.
      /// </summary>
      public static void Unset(ApiContext context, UnsetRequest request)
      {
        context.request(
          "5bb9e72a6dffdf18bd95902c.entity.privilege.unset",
          request
        );
      }
    }

    public static class Rating
    {
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class SetRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid entityId;
        /// <summary>
        /// Nullable, so the caller can leave the rating without a value; entityId is the only
        /// required member.
        /// </summary>
        [JsonProperty]
        public Int32? rating;
      }

      /// <summary>
      /// Both fields are nullable, so the reply can leave either value empty.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class SetResponse : ResponseBase
      {
        [JsonProperty]
        public Int32? rating;
        [JsonProperty]
        public Int32? personalRating;
      }

      /// <summary>
      /// Named Get but sends the entity.rating.set call with a SetRequest and returns the
      /// SetResponse.
      /// </summary>
      public static SetResponse Get(ApiContext context, SetRequest request)
      {
        return context.request(
          "5bb9e72a6dffdf18bd95a78f.entity.rating.set",
          request,
          typeof(SetResponse)
        ) as SetResponse;
      }
    }

    public static class Role
    {
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class GetRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid entityId;
        [JsonProperty(Required = true)]
        public string identity;
      }

      /// <summary>
      /// roleId is nullable, so a reply can report that the identity holds no role on the entity.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class GetResponse : ResponseBase
      {
        [JsonProperty]
        public Guid? roleId;
      }

      /// <summary>
      /// Extends List.Request, a non-generic type that is not the List&lt;T&gt; used for the
      /// collections; every filter field here is optional.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListRequest : List.Request
      {
        [JsonProperty]
        public Guid? entityId;
        /// <summary>
        /// An array of ids sent alongside the single nullable entityId; neither is required.
        /// </summary>
        [JsonProperty]
        public Guid[] entities;
        [JsonProperty]
        public Guid? zoneId;
        [JsonProperty]
        public Guid? roleId;
      }

      /// <summary>
      /// Each entry carries the entity both as its id and as a Common.Entity object, plus the
      /// identity, roleId and name.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponseEntry
      {
        [JsonProperty]
        public Guid entityId;
        [JsonProperty]
        public Common.Entity entity;
        [JsonProperty]
        public Common.Identity identity;
        [JsonProperty]
        public Guid roleId;
        [JsonProperty]
        public String name;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponse : ResponseBase
      {
        /// <summary>
        /// count is a separate field from entityRoles, so nothing here ties it to the list length;
        /// read each on its own.
        /// </summary>
        [JsonProperty]
        public Int32 count;
        [JsonProperty]
        public List<ListResponseEntry> entityRoles = new List<ListResponseEntry>();
      }

      /// <summary>
      /// All three members are Required: setting a role names the entity, the identity and the role
      /// id together.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class SetRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid entityId;
        [JsonProperty(Required = true)]
        public string identity;
        [JsonProperty(Required = true)]
        public Guid roleId;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class UnsetRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid entityId;
        [JsonProperty(Required = true)]
        public string identity;
      }

      /// <summary>
      /// Role lookups take one entity and one identity string and return a single optional role id.
      /// </summary>
      public static GetResponse Get(ApiContext context, GetRequest request)
      {
        return context.request(
          "5bb9e72a6dffdf18bd95965b.entity.role.get",
          request,
          typeof(GetResponse)
        ) as GetResponse;
      }

      /// <summary>
      /// Filters in ListRequest are optional, and paging members come from the List.Request base
      /// class.
      /// </summary>
      public static ListResponse List(ApiContext context, ListRequest request)
      {
        return context.request(
          "5bb9e72a6dffdf18bd95b5ae.entity.role.list",
          request,
          typeof(ListResponse)
        ) as ListResponse;
      }

      public static void Set(ApiContext context, SetRequest request)
      {
        context.request(
          "5bb9e72a6dffdf18bd95b48f.entity.role.set",
          request
        );
      }

      /// <summary>
      /// Takes only the entity and identity, with no roleId, mirroring Privilege.UnsetRequest.
      /// </summary>
      public static void Unset(ApiContext context, UnsetRequest request)
      {
        context.request(
          "5bb9e72a6dffdf18bd95b643.entity.role.unset",
          request
        );
      }
    }
    public static class Variable
    {
      /// <summary>
      /// Here entityId is Required, unlike Role.ListRequest, where it is nullable.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListRequest : List.Request
      {
        [JsonProperty(Required = true)]
        public Guid entityId;
        /// <summary>
        /// A plain bool, so it is sent as false when unset, never omitted.
        /// </summary>
        [JsonProperty]
        public bool system;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponseEntry
      {
        /// <summary>
        /// inherited marks whether the variable was reported as inherited; name and value are plain
        /// strings.
        /// </summary>
        [JsonProperty]
        public bool inherited;
        [JsonProperty]
        public String name;
        [JsonProperty]
        public String value;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponse : ResponseBase
      {
        [JsonProperty]
        public Int32 count;
        [JsonProperty]
        public List<ListResponseEntry> variables = new List<ListResponseEntry>();
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class SetRequestEntry
      {
        [JsonProperty]
        public string name;
        [JsonProperty]
        public string value;
      }

      /// <summary>
      /// variables is not Required, so a Set request may carry the entity id with a null array.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class SetRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid entityId;
        /// <summary>
        /// An array of name/value pairs, letting one Set call carry several variables.
        /// </summary>
        [JsonProperty]
        public SetRequestEntry[] variables;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class UnsetRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid entityId;
        [JsonProperty(Required = true)]
        public String name;
      }

      /// <summary>
      /// The only Unset in this file that asks for a typed reply; it carries a single value string.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class UnsetResponse : ResponseBase
      {
        [JsonProperty]
        public String value;
      }

      public static ListResponse List(ApiContext context, ListRequest request)
      {
        return context.request(
          "5bb9e72a6dffdf18bd95d083.entity.variable.list",
          request,
          typeof(ListResponse)
        ) as ListResponse;
      }

      /// <summary>
      /// Returns nothing, even though Unset in this class does return a reply.
      /// </summary>
      public static void Set(ApiContext context, SetRequest request)
      {
        context.request(
          "5bb9e72a6dffdf18bd95ced8.entity.variable.set",
          request
        );
      }

      /// <summary>
      /// Passes typeof(UnsetResponse) so the caller gets the reply's value field back, or null if
      /// the cast fails.
      /// </summary>
      public static UnsetResponse Unset(ApiContext context, UnsetRequest request)
      {
        return context.request(
          "5bb9e72a6dffdf18bd95afb6.entity.variable.unset",
          request,
          typeof(UnsetResponse)
        ) as UnsetResponse;
      }
    }

    public static class View
    {
      /// <summary>
      /// name, type and entityType are Required; description, columns, filter and sort may be left
      /// null.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class AddRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public String name;
        [JsonProperty]
        public String description;
        [JsonProperty(Required = true)]
        public EntityViewType type;
        [JsonProperty(Required = true)]
        public String entityType;
        /// <summary>
        /// Column, filter and sort shapes come from the List types, the same ones GetResponse and
        /// ModifyRequest reuse, so a fetched view's layout can be sent straight back.
        /// </summary>
        [JsonProperty]
        public List<List.Column> columns;
        [JsonProperty]
        public List.Filters filter;
        [JsonProperty]
        public List.Sort sort;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class AddResponse : ResponseBase
      {
        [JsonProperty]
        public Guid entityViewId;
      }

      /// <summary>
      /// Copy needs the source view id and a target type; name is optional.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class CopyRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid entityViewId;
        [JsonProperty(Required = true)]
        public EntityViewType type;
        [JsonProperty]
        public String name;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class CopyResponse : ResponseBase
      {
        [JsonProperty]
        public Guid entityViewId;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class GetRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid entityViewId;
      }

      /// <summary>
      /// Mirrors AddRequest field for field, so the same values can be passed from a Get reply into
      /// an Add or Modify request.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class GetResponse : ResponseBase
      {
        [JsonProperty]
        public String name;
        [JsonProperty]
        public String description;
        [JsonProperty]
        public EntityViewType type;
        [JsonProperty]
        public String entityType;
        [JsonProperty]
        public List<List.Column> columns;
        [JsonProperty]
        public List.Filters filter;
        [JsonProperty]
        public List.Sort sort;
      }

      /// <summary>
      /// Adds no fields of its own; paging and filter members come wholly from List.Request.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListRequest : List.Request
      {
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponseEntry
      {
        [JsonProperty]
        public Guid entityViewId;
        [JsonProperty]
        public String name;
        [JsonProperty]
        public EntityViewType type;
        [JsonProperty]
        public String entityType;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ListResponse : ResponseBase
      {
        [JsonProperty]
        public Int32 count;
        [JsonProperty]
        public List<ListResponseEntry> views = new List<ListResponseEntry>();
      }

      /// <summary>
      /// type and entityType are absent here, so a Modify request can change only name, description
      /// and layout, not what kind of view it is.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ModifyRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid entityViewId;
        [JsonProperty]
        public String name;
        [JsonProperty]
        public String description;
        [JsonProperty]
        public List<List.Column> columns;
        [JsonProperty]
        public List.Filters filter;
        [JsonProperty]
        public List.Sort sort;
      }

      /// <summary>
      /// Empty apart from what ResponseBase holds, yet Modify still asks for this type, so callers
      /// get a typed object rather than nothing.
      /// </summary>
      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class ModifyResponse : ResponseBase
      {
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class RemoveRequest : RequestBase
      {
        [JsonProperty(Required = true)]
        public Guid entityViewId;
      }

      [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
      public class RemoveResponse : ResponseBase
      {
      }

      /// <summary>
      /// Returns the new view's id in AddResponse.entityViewId.
      /// </summary>
      public static AddResponse Add(ApiContext context, AddRequest request)
      {
        return context.request(
          "5bb9e72a6dffdf18bd95918b.entity.view.add",
          request,
          typeof(AddResponse)
        ) as AddResponse;
      }

      /// <summary>
      /// The copy's id comes back in CopyResponse.entityViewId, separate from the source id sent in
      /// the request.
      /// </summary>
      public static CopyResponse Copy(ApiContext context, CopyRequest request)
      {
        return context.request(
          "5bb9e72a6dffdf18bd95a0be.entity.view.copy",
          request,
          typeof(CopyResponse)
        ) as CopyResponse;
      }

      public static GetResponse Get(ApiContext context, GetRequest request)
      {
        return context.request(
          "5bb9e72a6dffdf18bd95c784.entity.view.get",
          request,
          typeof(GetResponse)
        ) as GetResponse;
      }

      public static ListResponse List(ApiContext context, ListRequest request)
      {
        return context.request(
          "5bb9e72a6dffdf18bd95963d.entity.view.list",
          request,
          typeof(ListResponse)
        ) as ListResponse;
      }

      /// <summary>
      /// Unlike Filter.Modify, this passes a response type and returns the cast reply, which is
      /// null when the cast fails.
      /// </summary>
      public static ModifyResponse Modify(ApiContext context, ModifyRequest request)
      {
        return context.request(
          "5bb9e72a6dffdf18bd95b1ca.entity.view.modify",
          request,
          typeof(ModifyResponse)
        ) as ModifyResponse;
      }

      /// <summary>
      /// Like Modify, it returns a typed reply, whose class adds no fields beyond ResponseBase.
      /// </summary>
      public static RemoveResponse Remove(ApiContext context, RemoveRequest request)
      {
        return context.request(
          "5bb9e72a6dffdf18bd95a492.entity.view.remove",
          request,
          typeof(RemoveResponse)
        ) as RemoveResponse;
      }
    }
  }
}
