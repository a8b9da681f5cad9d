/*
 * Wraps the server's identity routes as typed static calls. Each method hands a route string and
 * its request object to ApiExecutor, then either casts the result to the response type it named or
 * uses ExecuteVoid when no reply object is wanted. Request and response classes are plain field
 * bags whose JsonProperty fields carry the wire data. Paged queries derive from List.Request, so
 * they inherit skip, take, view, sort and filter fields. Nested static classes group the
 * identity/deployment, device, package, portal and password sub-routes, each with its own request
 * and response types, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;

using Galdezo.API.Common;
using Galdezo.API.Server.V2.Common;
using Galdezo.Json;

namespace Galdezo.API.Server.V2
{
    /// <summary>
    /// Identity API
    /// </summary>
    public static class Identity
    {
#region Identity Add Operation
        /// <summary>
        /// Sends the request to identity/add. The cast holds because typeof(AddResponse) is the
        /// type Execute is asked to produce, so the route, the request type and the response type
        /// must be changed together.
        /// </summary>
        public static AddResponse Add(ApiContext context, AddRequest request) => (AddResponse)ApiExecutor.Execute(context, "identity/add", request, typeof(AddResponse), null, false);

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class AddRequest : RequestBase
        {
            /// <summary>
            /// identity and password are marked Required, while displayName, mail and the two
            /// optional ids may be left at null.
            /// </summary>
            [JsonProperty(Required = true)]
            public string identity;

            [JsonProperty]
            public string displayName;

            [JsonProperty]
            public string mail;

            [JsonProperty(Required = true)]
            public string password;

            /// <summary>
            /// Nullable, so leaving the source or role unset stays distinct from an empty Guid.
            /// </summary>
            [JsonProperty]
            public System.Guid? identitySourceId;

            [JsonProperty]
            public System.Guid? roleId;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class AddResponse : ResponseBase
        {
            [JsonProperty]
            public string identity;
        }
#endregion


#region Identity Domains Operation
        /// <summary>
        /// Takes no request object: null is passed as the body, so only the context shapes the
        /// call.
        /// </summary>
        public static DomainsResponse Domains(ApiContext context) => (DomainsResponse)ApiExecutor.Execute(context, "identity/domains", null, typeof(DomainsResponse), null, false);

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
            /// The @ prefix lets the C# keyword default serve as the field name.
            /// </summary>
            [JsonProperty]
            public string @default;
            /// <summary>
            /// Initialized to an empty list, so a new instance has a non-null collection; the same
            /// holds for the other list fields in this file.
            /// </summary>
            [JsonProperty]
            public List<DomainsResponseEntry> domains = new List<DomainsResponseEntry>();
        }
        #endregion

        #region Identity Get Operation
        /// <summary>
        /// Same pattern as Add. Here GetRequest.identity is not marked Required, unlike in Add,
        /// Modify and Remove.
        /// </summary>
        public static GetResponse Get(ApiContext context, GetRequest request) => (GetResponse)ApiExecutor.Execute(context, "identity/get", request, typeof(GetResponse), null, false);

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
            /// Qualified as Common.Identity because an unqualified Identity here resolves to this
            /// enclosing static class.
            /// </summary>
            [JsonProperty]
            public Common.Identity manager;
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
            public System.Guid? identitySourceId;
            /// <summary>
            /// groups and members are lists of plain strings, whereas the Members calls return
            /// lists of Common.Identity objects.
            /// </summary>
            [JsonProperty]
            public List<string> groups = new List<string>();
            [JsonProperty]
            public List<string> members = new List<string>();
        }
        #endregion

        #region Identity List Operation
        /// <summary>
        /// ListRequest inherits paging, view, sort and filter fields from List.Request and adds the
        /// identity-kind switches and search fields below.
        /// </summary>
        public static ListResponse List(ApiContext context, ListRequest request) => (ListResponse)ApiExecutor.Execute(context, "identity/list", request, typeof(ListResponse), null, false);

        /// <summary>
        /// List.Request resolves to the List class of this namespace. A base type is looked up
        /// among types only, so the List method declared just above does not hide it.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ListRequest : List.Request
        {
            /// <summary>
            /// Plain bools default to false, so a request that sets none of users, groups, devices,
            /// collections or contacts leaves all five false; callers set the kinds they want.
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
            public System.Guid? zoneId;

            [JsonProperty]
            public System.Guid? identitySource;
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
            /// count is read separately from the identities list, so code should not assume it
            /// equals identities.Count.
            /// </summary>
            [JsonProperty]
            public int count;
            [JsonProperty]
            public List<ListResponseEntry> identities = new List<ListResponseEntry>();
        }
        #endregion

        #region Identity Members Operation
        /// <summary>
        /// Members has two overloads, and the request type alone decides the route: this one,
        /// chosen for a MembersRequest, calls identity/members, while the one below, chosen for a
        /// MembershipsRequest, calls identity/memberships.
        /// </summary>
        public static MembersResponse Members(ApiContext context, MembersRequest request) => (MembersResponse)ApiExecutor.Execute(context, "identity/members", request, typeof(MembersResponse), null, false);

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
            public List<Common.Identity> members = new List<Common.Identity>();
        }
        #endregion

        #region Identity Memberships Operation
        /// <summary>
        /// Overload of Members selected by a MembershipsRequest argument. Its result is read from
        /// the memberships list, not from members.
        /// </summary>
        public static MembershipsResponse Members(ApiContext context, MembershipsRequest request) => (MembershipsResponse)ApiExecutor.Execute(context, "identity/memberships", request, typeof(MembershipsResponse), null, false);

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
            public List<Common.Identity> memberships = new List<Common.Identity>();
        }
        #endregion

        #region Identity Modify Operation
        /// <summary>
        /// ExecuteVoid takes no response type, so no reply object reaches the caller; the same
        /// holds for Remove and Password.Change.
        /// </summary>
        public static void Modify(ApiContext context, ModifyRequest request) => ApiExecutor.ExecuteVoid(context, "identity/modify", request, null);

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ModifyRequest : RequestBase
        {
            /// <summary>
            /// Only identity is Required; displayName, password and mail are plain strings that may
            /// stay null.
            /// </summary>
            [JsonProperty(Required = true)]
            public string identity;
            [JsonProperty]
            public string displayName;
            [JsonProperty]
            public string password;
            [JsonProperty]
            public string mail;
        }
        #endregion


        #region Identity Remove Operation

        public static void Remove(ApiContext context, RemoveRequest request) => ApiExecutor.ExecuteVoid(context, "identity/remove", request, null);

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class RemoveRequest : RequestBase
        {
            [JsonProperty(Required = true)]
            public string identity;
        }
        #endregion

        #region Identity Deployment Operations

        /// <summary>
        /// Inside this class the names ListRequest, ListResponseEntry and ListResponse resolve to
        /// the nested types below, shadowing Identity's own types of those names. Device and
        /// Package do the same.
        /// </summary>
        public static class Deployment
        {
            public static ListResponse List(ApiContext context, ListRequest request) => (ListResponse)ApiExecutor.Execute(context, "identity/deployment/list", request, typeof(ListResponse), null, false);

            /// <summary>
            /// Derives from RequestBase rather than List.Request, so it has no skip, take, sort or
            /// filter fields. The same is true of the Device and Package list requests.
            /// </summary>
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
                public System.Guid deploymentId;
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
        }
        #endregion

        #region Identity Device Operations
        public static class Device
        {
            /// <summary>
            /// Calls identity/device/list and returns Device.ListResponse, whose device entries
            /// carry a deviceId and a name.
            /// </summary>
            public static ListResponse List(ApiContext context, ListRequest request) => (ListResponse)ApiExecutor.Execute(context, "identity/device/list", request, typeof(ListResponse), null, false);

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
                public System.Guid deviceId;
                [JsonProperty]
                public string name;
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ListResponse : ResponseBase
            {
                [JsonProperty]
                public List<ListResponseEntry> devices = new List<ListResponseEntry>();
            }
        }
        #endregion

        #region Identity Package Operations
        public static class Package
        {
            /// <summary>
            /// Calls identity/package/list. Each entry holds a non-nullable packageId and an
            /// optional icon id.
            /// </summary>
            public static ListResponse List(ApiContext context, ListRequest request) => (ListResponse)ApiExecutor.Execute(context, "identity/package/list", request, typeof(ListResponse), null, false);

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
                public System.Guid packageId;
                [JsonProperty]
                public string name;
                /// <summary>
                /// Nullable, so a package without an icon can come back as null.
                /// </summary>
                [JsonProperty]
                public System.Guid? icon;
                [JsonProperty]
                public bool inherited;
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ListResponse : ResponseBase
            {
                [JsonProperty]
                public List<ListResponseEntry> packages = new List<ListResponseEntry>();
            }
        }
        #endregion

        #region Identity Portal Operations
        public static class Portal
        {
            /// <summary>
            /// Asks Execute for the base ResponseBase, so no cast is needed and the caller gets
            /// only the common response fields.
            /// </summary>
            public static ResponseBase Reset(ApiContext context, ResetRequest request) => ApiExecutor.Execute(context, "identity/portal/reset", request, typeof(ResponseBase), null, false);

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ResetRequest : RequestBase
            {
                [JsonProperty(Required = true)]
                public string identity;
                /// <summary>
                /// packages and config are independent bool switches, and both stay false unless
                /// set.
                /// </summary>
                [JsonProperty]
                public bool packages;
                [JsonProperty]
                public bool config;
            }
        }
        #endregion

        #region Identity Password Operations
        public static class Password
        {
            /// <summary>
            /// Same void pattern as Modify. None of identity, password or oldPassword is marked
            /// Required here.
            /// </summary>
            public static void Change(ApiContext context, ChangeRequest request) => ApiExecutor.ExecuteVoid(context, "identity/password/change", request, null);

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
        }
        #endregion
    }
}
