/*
 * Exposes calls to create, read, list, modify and remove authenticators, to list their identity
 * sources, and to add, get, list, modify and remove their servers. Each call sends a typed request
 * to a route under authenticator/ through Connection.Send with the caller's ApiContext. Identity
 * sources and servers belong to an authenticator: their list requests require an authenticatorId,
 * and adding a server requires one. Add, Get and Modify of a given kind share one route and differ
 * only in the request type passed, while List and Remove use routes of their own. Modify and
 * Remove return nothing because they call the untyped Send overload.
 */
using System;
using Galdezo.Json;
using Galdezo.API.Common;
using Galdezo.Inventory;

namespace Galdezo.API.Server
{
	public static class Authenticator
	{
		/// <summary>
		/// Name, type and identifier are marked required. Enabled starts as true, so a request that
		/// never sets it carries true.
		/// </summary>
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class AddRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public string name;
			[JsonProperty(Required = true)]
			public AuthenticatorType type;
			[JsonProperty(Required = true)]
			public string identifier;
			[JsonProperty]
			public bool enabled = true;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class AddResponse : ResponseBase
		{
			[JsonProperty]
			public Guid authenticatorId;
		}

		public static AddResponse Add(ApiContext context, AddRequest request)
		{
			return Connection.Send<AddResponse>(
				context,
				$"authenticator",
				request
			);
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class GetRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid authenticatorId;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class GetResponse : ResponseBase
		{
			[JsonProperty]
			public string name;
			[JsonProperty]
			public AuthenticatorType type;
			[JsonProperty]
			public string identifier;
			[JsonProperty]
			public bool enabled;
		}

		/// <summary>
		/// Shares the authenticator route with Add and Modify; on this side, only the request type
		/// and the expected GetResponse tell the calls apart.
		/// </summary>
		public static GetResponse Get(ApiContext context, GetRequest request)
		{
			return Connection.Send<GetResponse>(
				context,
				$"authenticator",
				request
			);
		}

		/// <summary>
		/// The nested IdentitySource and Server list types derive from RequestBase and ResponseBase
		/// and require an authenticatorId. This top-level list request and its response instead
		/// inherit from List.Request and List.Response and add no filter of their own.
		/// </summary>
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ListRequest : List.Request
		{
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ListResponseEntry
		{
			[JsonProperty]
			public Guid authenticatorId;
			[JsonProperty]
			public string name;
			[JsonProperty]
			public AuthenticatorType type;
			[JsonProperty]
			public string identifier;
			[JsonProperty]
			public bool enabled;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ListResponse : List.Response
		{
			/// <summary>
			/// Starts as an empty list, so a new response has no null collection to check.
			/// </summary>
			[JsonProperty]
			public System.Collections.Generic.List<ListResponseEntry> authenticators = new System.Collections.Generic.List<ListResponseEntry>();
		}

		public static ListResponse List(ApiContext context, ListRequest request)
		{
			return Connection.Send<ListResponse>(
				context,
				$"authenticator/list",
				request
			);
		}

		/// <summary>
		/// Only authenticatorId is required. The other fields are nullable, unlike those in
		/// AddRequest and GetResponse, so a field left unset stays null and can be told apart from
		/// the enum's default type or a false enabled flag.
		/// </summary>
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ModifyRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid authenticatorId;
			[JsonProperty]
			public string name;
			[JsonProperty]
			public AuthenticatorType? type;
			[JsonProperty]
			public string identifier;
			[JsonProperty]
			public bool? enabled;
		}

		public static void Modify(ApiContext context, ModifyRequest request)
		{
			Connection.Send(
				context,
				$"authenticator",
				request
			);
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class RemoveRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid authenticatorId;
		}

		public static void Remove(ApiContext context, RemoveRequest request)
		{
			Connection.Send(
				context,
				$"authenticator/remove",
				request
			);
		}

		/// <summary>
		/// Lists the identity sources of one authenticator. Each entry gives an id, a name, and
		/// prefix and suffix strings, and the list starts empty, so it is not null on a new
		/// response.
		/// </summary>
		public static class IdentitySource
		{
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid authenticatorId;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponseEntry
			{
				[JsonProperty]
				public Guid identitySourceId;
				[JsonProperty]
				public string name;
				[JsonProperty]
				public string prefix;
				[JsonProperty]
				public string suffix;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponse : ResponseBase
			{
				[JsonProperty]
				public System.Collections.Generic.List<ListResponseEntry> identitySources = new System.Collections.Generic.List<ListResponseEntry>();
			}

			public static ListResponse List(ApiContext context, ListRequest request)
			{
				return Connection.Send<ListResponse>(
					context,
					$"authenticator/identitysource/list",
					request
				);
			}
		}

		public static class Server
		{
			/// <summary>
			/// Only authenticatorId and name are required. Address, port, type, timeout and retry
			/// are nullable, so unset values stay null in the request. SharedSecret is sent here
			/// and in ModifyRequest but has no field in GetResponse or ListResponseEntry, so it is
			/// never read back into these types.
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class AddRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid authenticatorId;
				[JsonProperty(Required = true)]
				public string name;
				[JsonProperty]
				public string address;
				[JsonProperty]
				public int? port;
				[JsonProperty]
				public AuthenticatorEncryption? type;
				[JsonProperty]
				public string sharedSecret;
				[JsonProperty]
				public int? timeout;
				[JsonProperty]
				public int? retry;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class AddResponse : ResponseBase
			{
				[JsonProperty]
				public Guid authenticatorServerId;
			}

			public static AddResponse Add(ApiContext context, AddRequest request)
			{
				return Connection.Send<AddResponse>(
					context,
					$"authenticator/server",
					request
				);
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid authenticatorServerId;
			}

			/// <summary>
			/// Port, type, timeout and retry are plain value types here, so a value that is never
			/// filled in stays 0 or the enum default rather than null as in the requests.
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetResponse : ResponseBase
			{
				[JsonProperty]
				public string name;
				[JsonProperty]
				public string address;
				[JsonProperty]
				public int port;
				[JsonProperty]
				public AuthenticatorEncryption type;
				[JsonProperty]
				public int timeout;
				[JsonProperty]
				public int retry;
			}

			public static GetResponse Get(ApiContext context, GetRequest request)
			{
				return Connection.Send<GetResponse>(
					context,
					$"authenticator/server",
					request
				);
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid authenticatorId;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponseEntry
			{
				[JsonProperty]
				public Guid authenticatorServerId;
				[JsonProperty]
				public string name;
				[JsonProperty]
				public string address;
				[JsonProperty]
				public int port;
				[JsonProperty]
				public AuthenticatorEncryption type;
				[JsonProperty]
				public int timeout;
				[JsonProperty]
				public int retry;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponse : ResponseBase
			{
				[JsonProperty]
				public System.Collections.Generic.List<ListResponseEntry> authenticatorServers = new System.Collections.Generic.List<ListResponseEntry>();
			}

			public static ListResponse List(ApiContext context, ListRequest request)
			{
				return Connection.Send<ListResponse>(
					context,
					$"authenticator/server/list",
					request
				);
			}

			/// <summary>
			/// Mirrors AddRequest, but it is keyed by authenticatorServerId instead of
			/// authenticatorId, and name becomes optional.
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ModifyRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid authenticatorServerId;
				[JsonProperty]
				public string name;
				[JsonProperty]
				public string address;
				[JsonProperty]
				public int? port;
				[JsonProperty]
				public AuthenticatorEncryption? type;
				[JsonProperty]
				public string sharedSecret;
				[JsonProperty]
				public int? timeout;
				[JsonProperty]
				public int? retry;
			}

			public static void Modify(ApiContext context, ModifyRequest request)
			{
				Connection.Send(
					context,
					$"authenticator/server",
					request
				);
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class RemoveRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid authenticatorServerId;
			}

			/// <summary>
			/// Goes to authenticator/server/remove, which is separate from the authenticator/server
			/// route that Add, Get and Modify share.
			/// </summary>
			public static void Remove(ApiContext context, RemoveRequest request)
			{
				Connection.Send(
					context,
					$"authenticator/server/remove",
					request
				);
			}
		}
	}
}
