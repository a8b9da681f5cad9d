/*
 * Client-side wrappers and JSON message types for managing identity sources through the API. Each
 * method takes an ApiContext and a request object and passes both to ApiCall. Calls that return
 * data use ApiCall.Request with the expected response type and cast the result. Modify, Remove,
 * Set and Unset use ApiCall.Send and return nothing. The nested Authenticator, Context and Server
 * classes follow the same pattern for records tied to one identity source, each keyed by its own
 * Guid. The calls share no state; ids returned by one call, such as identitySourceId from Add, are
 * what later requests carry.
 */
using System;
using System.Collections.Generic;

using Galdezo.API.Common;
using Galdezo.Inventory;
using Galdezo.Json;

namespace Galdezo.API.Server
{
#pragma warning disable 0649
	/// <summary>
	/// Message types with the same name (AddRequest, GetResponse, ListResponse and so on) appear at
	/// several levels. C# resolves an unqualified name to the innermost declaration, so each nested
	/// class's methods bind to that class's own message types.
	/// </summary>
	public static class IdentitySource
	{
		/// <summary>
		/// Returns the new source's Guid in AddResponse. That identitySourceId is the key every
		/// other request here, including those in the nested classes, must carry.
		/// </summary>
		public static AddResponse Add(ApiContext context, AddRequest request)
		{
			// The cast assumes ApiCall.Request returns an instance of the type passed in; any
			// other type would throw InvalidCastException at this point.
			return (AddResponse)ApiCall.Request(context, "", request, typeof(AddResponse), null);
		}

		public static BrowseResponse Browse(ApiContext context, BrowseRequest request)
		{
			return (BrowseResponse)ApiCall.Request(context, "", request, typeof(BrowseResponse), null);
		}

		public static GetResponse Get(ApiContext context, GetRequest request)
		{
			return (GetResponse)ApiCall.Request(context, "", request, typeof(GetResponse), null);
		}

		/// <summary>
		/// Sends through Send rather than Request, so nothing from the reply reaches the caller.
		/// </summary>
		public static void Modify(ApiContext context, ModifyRequest request)
		{
			ApiCall.Send(context, "", request, null);
		}

		/// <summary>
		/// Gives back only the taskId from RefreshResponse, not the source's updated data.
		/// </summary>
		public static RefreshResponse Refresh(ApiContext context, RefreshRequest request)
		{
			return (RefreshResponse)ApiCall.Request(context, "", request, typeof(RefreshResponse), null);
		}

		public static void Remove(ApiContext context, RemoveRequest request)
		{
			ApiCall.Send(context, "", request, null);
		}

		/// <summary>
		/// ListRequest inherits all of its fields from List.Request. The reply pairs a count with a
		/// list of summary entries.
		/// </summary>
		public static ListResponse List(ApiContext context, ListRequest request)
		{
			return (ListResponse)ApiCall.Request(context, "", request, typeof(ListResponse), null);
		}

		/// <summary>
		/// With MemberSerialization.OptIn, only fields marked JsonProperty are serialized. Every
		/// message class here uses the same setting.
		/// </summary>
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class AddRequest : RequestBase
		{
			/// <summary>
			/// Only name and type are marked required. data and filters are free strings whose
			/// contents this code never checks.
			/// </summary>
			[JsonProperty(Required = true)]
			public string name;
			[JsonProperty(Required = true)]
			public IdentitySourceType type;
			[JsonProperty]
			public string data;
			[JsonProperty]
			public string filters;

			/// <summary>
			/// If the caller leaves these unset, the initializers make the new source visible and
			/// enabled.
			/// </summary>
			[JsonProperty]
			public bool hidden = false;
			[JsonProperty]
			public bool enabled = true;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class AddResponse : ResponseBase
		{
			[JsonProperty]
			public Guid identitySourceId;
		}

		/// <summary>
		/// Manages the single authenticator link of an identity source. Every request is keyed by
		/// identitySourceId, not by an authenticator id.
		/// </summary>
		public static class Authenticator
		{
			/// <summary>
			/// GetRequest and GetResponse resolve to Authenticator's own classes here. This call
			/// sends only identitySourceId and returns authenticatorId, prefix and suffix.
			/// </summary>
			public static GetResponse Get(ApiContext context, GetRequest request)
			{
				return (GetResponse)ApiCall.Request(context, "", request, typeof(GetResponse), null);
			}

			/// <summary>
			/// Links an authenticator using both Guids; prefix and suffix are optional. No reply
			/// data is read.
			/// </summary>
			public static void Set(ApiContext context, SetRequest request)
			{
				ApiCall.Send(context, "", request, null);
			}

			/// <summary>
			/// UnsetRequest names only the source, so the caller does not need to know which
			/// authenticator is attached.
			/// </summary>
			public static void Unset(ApiContext context, UnsetRequest request)
			{
				ApiCall.Send(context, "", request, null);
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid identitySourceId;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetResponse : ResponseBase
			{
				[JsonProperty]
				public Guid authenticatorId;
				[JsonProperty]
				public string prefix;
				[JsonProperty]
				public string suffix;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class SetRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid identitySourceId;
				[JsonProperty(Required = true)]
				public Guid authenticatorId;
				[JsonProperty]
				public string prefix;
				[JsonProperty]
				public string suffix;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class UnsetRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid identitySourceId;
			}
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class BrowseRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid identitySourceId;

			/// <summary>
			/// The explicit Name pins the JSON key to baseOU. Renaming the field later would leave
			/// the wire format unchanged.
			/// </summary>
			[JsonProperty(Name = "baseOU")]
			public string baseOU;
		}

		/// <summary>
		/// Does not derive from ResponseBase; it only appears as an item inside
		/// BrowseResponse.results.
		/// </summary>
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class BrowseResponseEntry
		{
			[JsonProperty]
			public string dn;
			[JsonProperty]
			public string name;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class BrowseResponse : ResponseBase
		{
			/// <summary>
			/// Starts as an empty list, so a freshly constructed response never has a null results.
			/// </summary>
			[JsonProperty]
			public List<BrowseResponseEntry> results = new List<BrowseResponseEntry>();
		}

		/// <summary>
		/// Manages the contexts under one identity source. Add and List take identitySourceId,
		/// while Get, Modify and Remove take the identitySourceContextId that Add returns.
		/// </summary>
		public static class Context
		{
			public static AddResponse Add(ApiContext context, AddRequest request)
			{
				return (AddResponse)ApiCall.Request(context, "", request, typeof(AddResponse), null);
			}

			public static GetResponse Get(ApiContext context, GetRequest request)
			{
				return (GetResponse)ApiCall.Request(context, "", request, typeof(GetResponse), null);
			}

			public static ListResponse List(ApiContext context, ListRequest request)
			{
				return (ListResponse)ApiCall.Request(context, "", request, typeof(ListResponse), null);
			}

			public static void Modify(ApiContext context, ModifyRequest request)
			{
				ApiCall.Send(context, "", request, null);
			}

			public static void Remove(ApiContext context, RemoveRequest request)
			{
				ApiCall.Send(context, "", request, null);
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class AddRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid identitySourceId;
				[JsonProperty(Required = true)]
				public string context;
				/// <summary>
				/// A new context defaults to Subtree scope and includes both users and groups
				/// unless the caller changes these.
				/// </summary>
				[JsonProperty]
				public ContextSearchScope searchScope = ContextSearchScope.Subtree;
				[JsonProperty]
				public bool users = true;
				[JsonProperty]
				public bool groups = true;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class AddResponse : ResponseBase
			{
				[JsonProperty]
				public Guid identitySourceContextId;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid identitySourceContextId;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetResponse : ResponseBase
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

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListRequest : RequestBase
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
			public class ListResponse : ResponseBase
			{
				[JsonProperty]
				public List<ListResponseEntry> identitySourceContexts = new List<ListResponseEntry>();
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ModifyRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid identitySourceContextId;
				[JsonProperty]
				public string context;
				/// <summary>
				/// searchScope, users and groups are nullable, so "not set" is distinct from
				/// Subtree or false. The string context is simply null when not set.
				/// </summary>
				[JsonProperty]
				public ContextSearchScope? searchScope;
				[JsonProperty]
				public bool? users;
				[JsonProperty]
				public bool? groups;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class RemoveRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid identitySourceContextId;
			}
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class GetRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid identitySourceId;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class GetResponse : ResponseBase
		{
			[JsonProperty]
			public string name;
			[JsonProperty]
			public IdentitySourceType type;
			[JsonProperty]
			public string data;
			[JsonProperty]
			public string filters;

			/// <summary>
			/// These are plain bools, so on a new instance they are false until assigned.
			/// </summary>
			[JsonProperty]
			public bool enabled;
			[JsonProperty]
			public bool hidden;
		}

		/// <summary>
		/// Only identitySourceId is required. There is no type field, so Modify has no way to
		/// change a source's type.
		/// </summary>
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ModifyRequest : RequestBase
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
			/// Declared bool? rather than bool, so leaving enabled or hidden unset differs from
			/// sending false.
			/// </summary>
			[JsonProperty]
			public bool? enabled;
			[JsonProperty]
			public bool? hidden;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class RefreshRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid identitySourceId;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class RefreshResponse : ResponseBase
		{
			/// <summary>
			/// The reply carries only this Guid. No other result of the refresh is returned here.
			/// </summary>
			[JsonProperty]
			public Guid taskId;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class RemoveRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid identitySourceId;
		}

		/// <summary>
		/// Manages the servers of one identity source. Add and List take identitySourceId; Get,
		/// Modify and Remove take the identitySourceServerId that Add returns.
		/// </summary>
		public static class Server
		{
			public static AddResponse Add(ApiContext context, AddRequest request)
			{
				return (AddResponse)ApiCall.Request(context, "", request, typeof(AddResponse), null);
			}

			public static GetResponse Get(ApiContext context, GetRequest request)
			{
				return (GetResponse)ApiCall.Request(context, "", request, typeof(GetResponse), null);
			}

			public static ListResponse List(ApiContext context, ListRequest request)
			{
				return (ListResponse)ApiCall.Request(context, "", request, typeof(ListResponse), null);
			}

			public static void Modify(ApiContext context, ModifyRequest request)
			{
				ApiCall.Send(context, "", request, null);
			}

			public static void Remove(ApiContext context, RemoveRequest request)
			{
				ApiCall.Send(context, "", request, null);
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class AddRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid identitySourceId;
				[JsonProperty]
				public string name;
				[JsonProperty]
				public string address;
				/// <summary>
				/// port is nullable here and in the Get, List and Modify messages, so a server
				/// record can lack a port number. Unlike the outer AddRequest, name and address are
				/// not marked required.
				/// </summary>
				[JsonProperty]
				public int? port;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class AddResponse : ResponseBase
			{
				[JsonProperty]
				public Guid identitySourceServerId;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetRequest : RequestBase
			{
				[JsonProperty]
				public Guid identitySourceServerId;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetResponse : ResponseBase
			{
				[JsonProperty]
				public string name;
				[JsonProperty]
				public string address;
				[JsonProperty]
				public int? port;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListRequest : RequestBase
			{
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
			public class ListResponse : ResponseBase
			{
				/// <summary>
				/// Starts empty, so a newly constructed response has a list, not null.
				/// </summary>
				[JsonProperty]
				public List<ListResponseEntry> identitySourceServers = new List<ListResponseEntry>();
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ModifyRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid identitySourceServerId;
				[JsonProperty]
				public string name;
				[JsonProperty]
				public string address;
				/// <summary>
				/// name and address are null when not set, and the nullable port lets a caller
				/// leave it untouched. Only the server id is required.
				/// </summary>
				[JsonProperty]
				public int? port;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class RemoveRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid identitySourceServerId;
			}
		}

		/// <summary>
		/// Inherits every field from List.Request and adds none of its own.
		/// </summary>
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ListRequest : List.Request
		{
		}

		/// <summary>
		/// Holds a summary of each source. It lacks data and filters, which only GetResponse
		/// returns for a single source.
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
		public class ListResponse : ResponseBase
		{
			/// <summary>
			/// Nothing in this code ties count to identitySources.Count; each is deserialized
			/// separately.
			/// </summary>
			[JsonProperty]
			public int count;
			[JsonProperty]
			public List<ListResponseEntry> identitySources = new List<ListResponseEntry>();
		}
	}
#pragma warning restore 0649
}
