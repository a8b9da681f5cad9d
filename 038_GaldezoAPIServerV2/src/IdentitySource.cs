/*
 * Typed client bindings for the identitySource family of remote API calls. They cover identity
 * sources themselves, their nested contexts and servers, the authenticator setting, and the
 * refresh and browse operations. Each operation pairs a request class with either a response class
 * or no result, plus a static method that hands the request to ApiContext.Invoke under a fixed
 * dotted method name such as "identitySource.context.add". The methods add no validation, state or
 * retries of their own. The identitySourceId returned by the top-level Add is what the Get,
 * Modify, Remove, Refresh and Browse requests and the nested Context, Server and Authenticator
 * requests take, while nested items are then addressed by their own returned ids.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Json;
using Galdezo.API.Server.V2.Common;

namespace Galdezo.API.Server.V2
{
    /// <summary>
    /// Holds no fields, so every call depends only on the ApiContext and the request object passed
    /// in.
    /// </summary>
    public static class IdentitySource
    {
        /// <summary>
        /// With opt-in member serialization only fields tagged JsonProperty are sent or read, and
        /// the same holds for every type here; a new field added without the attribute would be
        /// left out of the exchange.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class GetRequest
            : RequestBase
        {
            /// <summary>
            /// The single input; it names the source to fetch and is marked required.
            /// </summary>
            [JsonProperty(Required = true)]
            public Guid identitySourceId;
        }

        /// <summary>
        /// Fields have no initializers, so any value the reply leaves out keeps its C# default:
        /// null for the strings and false for the flags.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class GetResponse
            : ResponseBase
        {
            [JsonProperty]
            public string name;
            [JsonProperty]
            public IdentitySourceType type;
            /// <summary>
            /// data and filters are carried as plain strings; this code passes them through without
            /// parsing them.
            /// </summary>
            [JsonProperty]
            public string data;
            [JsonProperty]
            public string filters;
            [JsonProperty]
            public bool enabled;
            [JsonProperty]
            public bool hidden;
        }

        /// <summary>
        /// Sends "identitySource.get" and returns whatever Invoke produces, with no handling added
        /// here.
        /// </summary>
        public static GetResponse Get(ApiContext context, GetRequest request)
        {
            return context.Invoke<GetRequest, GetResponse>("identitySource.get", request);
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class AddRequest
            : RequestBase
        {
            /// <summary>
            /// name and type are the only required inputs for creating a source; data, filters and
            /// the flags are optional.
            /// </summary>
            [JsonProperty(Required = true)]
            public string name;
            [JsonProperty(Required = true)]
            public Common.Entity type;
            [JsonProperty]
            public string data;
            [JsonProperty]
            public string filters;
            /// <summary>
            /// Defaulting to true means a caller who never touches enabled creates an active
            /// source. Because the field is a plain bool it always has a value, so false must be
            /// set explicitly to create the source disabled.
            /// </summary>
            [JsonProperty]
            public bool enabled = true;
            /// <summary>
            /// No initializer, so hidden goes out as false unless the caller sets it.
            /// </summary>
            [JsonProperty]
            public bool hidden;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class AddResponse
            : ResponseBase
        {
            /// <summary>
            /// Keep this id; nearly every other request in this class, including the nested ones,
            /// is keyed by it.
            /// </summary>
            [JsonProperty]
            public Guid identitySourceId;
        }

        /// <summary>
        /// Sends "identitySource.add" and returns the new source's id inside the response.
        /// </summary>
        public static AddResponse Add(ApiContext context, AddRequest request)
        {
            return context.Invoke<AddRequest, AddResponse>("identitySource.add", request);
        }

        /// <summary>
        /// Only the id is required. There is no type field, so the type chosen at Add cannot be
        /// changed through this request.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ModifyRequest
            : RequestBase
        {
            [JsonProperty(Required = true)]
            public Guid identitySourceId;
            [JsonProperty]
            public string name;
            [JsonProperty]
            public string data;
            [JsonProperty]
            public string filters;
            /// <summary>
            /// Unlike AddRequest, enabled and hidden are nullable here, so leaving one null is
            /// distinguishable from setting it to false. The string fields can already be null
            /// without any change.
            /// </summary>
            [JsonProperty]
            public bool? enabled;
            [JsonProperty]
            public bool? hidden;
        }

        /// <summary>
        /// Uses the non-generic Invoke overload, so nothing is returned to the caller.
        /// </summary>
        public static void Modify(ApiContext context, ModifyRequest request)
        {
            context.Invoke("identitySource.modify", request);
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class RemoveRequest
            : RequestBase
        {
            /// <summary>
            /// Removal is addressed by the source id alone.
            /// </summary>
            [JsonProperty(Required = true)]
            public Guid identitySourceId;
        }

        public static void Remove(ApiContext context, RemoveRequest request)
        {
            context.Invoke("identitySource.remove", request);
        }

        /// <summary>
        /// Adds no fields of its own and derives from List.Request instead of RequestBase, so
        /// whatever paging or filtering inputs exist come from that base.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ListRequest
            : List.Request
        {
        }

        /// <summary>
        /// A summary row with the id, name, type and flags only. data and filters are absent, so
        /// reading them takes a Get per source.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ListResponseEntry
        {
            [JsonProperty]
            public Guid identitySourceId;
            [JsonProperty]
            public string name;
            [JsonProperty]
            public IdentitySourceType type;
            [JsonProperty]
            public bool enabled;
            [JsonProperty]
            public bool hidden;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ListResponse
            : ResponseBase
        {
            /// <summary>
            /// count arrives as its own value next to identitySources; this code does not compare
            /// it with identitySources.Count.
            /// </summary>
            [JsonProperty]
            public int count;
            /// <summary>
            /// Initialized to an empty list so a freshly constructed response holds an empty list
            /// rather than null.
            /// </summary>
            [JsonProperty]
            public List<ListResponseEntry> identitySources = new List<ListResponseEntry>();
        }

        public static ListResponse List(ApiContext context, ListRequest request)
        {
            return context.Invoke<ListRequest, ListResponse>("identitySource.list", request);
        }

        /// <summary>
        /// Calls for the contexts attached to an identity source. Each context gets its own
        /// identitySourceContextId, which the later Modify, Remove and Get requests use instead of
        /// the parent id.
        /// </summary>
        public static class Context
        {
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class AddRequest
                : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid identitySourceId;
                [JsonProperty(Required = true)]
                public string context;
                /// <summary>
                /// Defaults are subtree scope with both users and groups on, so a request that sets
                /// only the two required fields asks for all of them.
                /// </summary>
                [JsonProperty]
                public ContextSearchScope searchScope = ContextSearchScope.Subtree;
                [JsonProperty]
                public bool users = true;
                [JsonProperty]
                public bool groups = true;
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class AddResponse
                : ResponseBase
            {
                [JsonProperty]
                public Guid identitySourceContextId;
            }

            public static AddResponse Add(ApiContext context, AddRequest request)
            {
                // Sends "identitySource.context.add"; the returned identitySourceContextId is the
                // handle for later context calls.
                return context.Invoke<AddRequest, AddResponse>("identitySource.context.add", request);
            }

            /// <summary>
            /// Mirrors the top-level ModifyRequest: nullable scope and flags so unset values are
            /// distinguishable from false. There is no identitySourceId field, so the parent source
            /// is not part of this request.
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ModifyRequest
                : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid identitySourceContextId;
                [JsonProperty]
                public string context;
                [JsonProperty]
                public ContextSearchScope? searchScope;
                [JsonProperty]
                public bool? users;
                [JsonProperty]
                public bool? groups;
            }

            public static void Modify(ApiContext context, ModifyRequest request)
            {
                // Returns nothing, like the other modify and remove calls.
                context.Invoke("identitySource.context.modify", request);
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class RemoveRequest
                : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid identitySourceContextId;
            }

            public static void Remove(ApiContext context, RemoveRequest request)
            {
                context.Invoke("identitySource.context.remove", request);
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class GetRequest
                : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid identitySourceContextId;
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class GetResponse
                : ResponseBase
            {
                [JsonProperty]
                public string context;
                [JsonProperty]
                public ContextSearchScope searchScope;
                [JsonProperty]
                public bool users;
                [JsonProperty]
                public bool groups;
            }

            public static GetResponse Get(ApiContext context, GetRequest request)
            {
                return context.Invoke<GetRequest, GetResponse>("identitySource.context.get", request);
            }

            /// <summary>
            /// Unlike the top-level list, this is a plain RequestBase keyed by the parent source
            /// rather than a List.Request, and its response has no count field.
            /// </summary>
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ListRequest
                : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid identitySourceId;
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ListResponseEntry
            {
                [JsonProperty]
                public Guid identitySourceContextId;
                [JsonProperty]
                public string context;
                [JsonProperty]
                public ContextSearchScope searchScope;
                [JsonProperty]
                public bool users;
                [JsonProperty]
                public bool groups;
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ListResponse
                : ResponseBase
            {
                [JsonProperty]
                public List<ListResponseEntry> identitySourceContexts = new List<ListResponseEntry>();
            }

            public static ListResponse List(ApiContext context, ListRequest request)
            {
                return context.Invoke<ListRequest, ListResponse>("identitySource.context.list", request);
            }
        }

        /// <summary>
        /// Calls for the servers attached to an identity source, following the same add, modify,
        /// remove, get and list pattern as Context, with identitySourceServerId as the per-server
        /// key.
        /// </summary>
        public static class Server
        {
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class AddRequest
                : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid identitySourceId;
                [JsonProperty]
                public string name;
                [JsonProperty]
                public string address;
                /// <summary>
                /// port is a nullable int, so it can be left out on add. In responses a null port
                /// also stays distinct from 0.
                /// </summary>
                [JsonProperty]
                public int? port;
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class AddResponse
                : ResponseBase
            {
                [JsonProperty]
                public Guid identitySourceServerId;
            }

            public static AddResponse Add(ApiContext context, AddRequest request)
            {
                // Sends "identitySource.server.add" and returns the new server's id.
                return context.Invoke<AddRequest, AddResponse>("identitySource.server.add", request);
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ModifyRequest
                : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid identitySourceServerId;
                [JsonProperty]
                public string name;
                /// <summary>
                /// address and name are plain strings; an unset one is simply null in the request.
                /// </summary>
                [JsonProperty]
                public string address;
                [JsonProperty]
                public int? port;
            }

            public static void Modify(ApiContext context, ModifyRequest request)
            {
                context.Invoke("identitySource.server.modify", request);
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class RemoveRequest
                : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid identitySourceServerId;
            }

            public static void Remove(ApiContext context, RemoveRequest request)
            {
                context.Invoke("identitySource.server.remove", request);
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class GetRequest
                : RequestBase
            {
                [JsonProperty]
                public Guid identitySourceServerId;
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class GetResponse
                : ResponseBase
            {
                [JsonProperty]
                public string name;
                [JsonProperty]
                public string address;
                /// <summary>
                /// Nullable here too, so a reply without a port comes back as null instead of 0.
                /// </summary>
                [JsonProperty]
                public int? port;
            }

            public static GetResponse Get(ApiContext context, GetRequest request)
            {
                return context.Invoke<GetRequest, GetResponse>("identitySource.server.get", request);
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ListRequest
                : RequestBase
            {
                /// <summary>
                /// Listing is scoped to one parent source, given by its identitySourceId.
                /// </summary>
                [JsonProperty(Required = true)]
                public Guid identitySourceId;
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ListResponseEntry
            {
                [JsonProperty]
                public Guid identitySourceServerId;
                [JsonProperty]
                public string name;
                [JsonProperty]
                public string address;
                [JsonProperty]
                public int? port;
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class ListResponse
                : ResponseBase
            {
                /// <summary>
                /// Starts as an empty list, matching the other list responses.
                /// </summary>
                [JsonProperty]
                public List<ListResponseEntry> identitySourceServers = new List<ListResponseEntry>();
            }

            public static ListResponse List(ApiContext context, ListRequest request)
            {
                return context.Invoke<ListRequest, ListResponse>("identitySource.server.list", request);
            }
        }

        /// <summary>
        /// Manages the authenticator link of a source. Set, Unset and Get all take only
        /// identitySourceId, and Get returns a single authenticatorId, so these request shapes
        /// carry one authenticator per identity source.
        /// </summary>
        public static class Authenticator
        {
            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class SetRequest
                : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid identitySourceId;
                [JsonProperty(Required = true)]
                public Guid authenticatorId;
                /// <summary>
                /// prefix and suffix are optional strings sent as given; this code does not
                /// interpret them.
                /// </summary>
                [JsonProperty]
                public string prefix;
                [JsonProperty]
                public string suffix;
            }

            public static void Set(ApiContext context, SetRequest request)
            {
                // Sends "identitySource.authenticator.set" with no result returned.
                context.Invoke("identitySource.authenticator.set", request);
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class UnsetRequest
                : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid identitySourceId;
            }

            /// <summary>
            /// Needs no authenticator id, since the source id alone selects what to clear.
            /// </summary>
            public static void Unset(ApiContext context, UnsetRequest request)
            {
                context.Invoke("identitySource.authenticator.unset", request);
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class GetRequest
                : RequestBase
            {
                [JsonProperty(Required = true)]
                public Guid identitySourceId;
            }

            [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
            public class GetResponse
                : ResponseBase
            {
                /// <summary>
                /// A single id plus the two strings, matching the fields SetRequest sends.
                /// </summary>
                [JsonProperty]
                public Guid authenticatorId;
                [JsonProperty]
                public string prefix;
                [JsonProperty]
                public string suffix;
            }

            public static GetResponse Get(ApiContext context, GetRequest request)
            {
                return context.Invoke<GetRequest, GetResponse>("identitySource.authenticator.get", request);
            }
        }

        /// <summary>
        /// Refresh is requested per source by its identitySourceId.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class RefreshRequest
            : RequestBase
        {
            [JsonProperty(Required = true)]
            public Guid identitySourceId;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class RefreshResponse
            : ResponseBase
        {
            /// <summary>
            /// The response holds only a task identifier, not any refreshed data.
            /// </summary>
            [JsonProperty]
            public Guid taskId;
        }

        public static RefreshResponse Refresh(ApiContext context, RefreshRequest request)
        {
            // Sends "identitySource.refresh" and returns the task id from the response.
            return context.Invoke<RefreshRequest, RefreshResponse>("identitySource.refresh", request);
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class BrowseRequest
            : RequestBase
        {
            [JsonProperty(Required = true)]
            public Guid identitySourceId;
            /// <summary>
            /// The explicit Name fixes the JSON key to "baseOU" exactly as written. The field is
            /// not required, so a request may leave it null.
            /// </summary>
            [JsonProperty(Name = "baseOU")]
            public string baseOU;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class BrowseResponseEntry
        {
            /// <summary>
            /// dn and name are returned as plain strings for each result.
            /// </summary>
            [JsonProperty]
            public string dn;
            [JsonProperty]
            public string name;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class BrowseResponse
            : ResponseBase
        {
            /// <summary>
            /// Starts as an empty list, so a freshly constructed response holds an empty list
            /// rather than null.
            /// </summary>
            [JsonProperty]
            public List<BrowseResponseEntry> results = new List<BrowseResponseEntry>();
        }

        public static BrowseResponse Browse(ApiContext context, BrowseRequest request)
        {
            // Sends "identitySource.browse" and returns the result list from the response.
            return context.Invoke<BrowseRequest, BrowseResponse>("identitySource.browse", request);
        }
    }
}
