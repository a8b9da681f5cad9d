namespace Galdezo.API.Server
{
	using System;
	using System.Net.Http;
	using System.Collections.Generic;
	using Galdezo.API.Common;
	using Galdezo.Json;
	using Galdezo.Cache;
	using System.Collections.Concurrent;

	public static class Role
	{
		/// <summary>
		/// Adds a new role.
		/// </summary>
		public static AddResponse Add(ApiContext context, AddRequest request)
		{
			return (AddResponse)ApiClient.Call(context, Strings.Get("", 63210), request, typeof(AddResponse), null);
		}

		/// <summary>
		/// Copies an existing role.
		/// </summary>
		public static CopyResponse Copy(ApiContext context, CopyRequest request)
		{
			return (CopyResponse)ApiClient.Call(context, Strings.Get("", 63375), request, typeof(CopyResponse), null);
		}

		/// <summary>
		/// Retrieves information about a specific role.
		/// </summary>
		public static GetResponse Get(ApiContext context, GetRequest request)
		{
			return (GetResponse)ApiClient.Call(context, Strings.Get("", 63060), request, typeof(GetResponse), null);
		}

		/// <summary>
		/// Retrieves a list of roles.
		/// </summary>
		public static ListResponse List(ApiContext context, ListRequest request)
		{
			return (ListResponse)ApiClient.Call(context, Strings.Get("", 61454), request, typeof(ListResponse), null);
		}

		/// <summary>
		/// Makes changes to a specific role.
		/// </summary>
		public static void Modify(ApiContext context, ModifyRequest request)
		{
			ApiClient.Send(context, Strings.Get("", 62069), request, null);
		}

		/// <summary>
		/// Removes a specific role.
		/// </summary>
		public static void Remove(ApiContext context, RemoveRequest request)
		{
			ApiClient.Send(context, Strings.Get("", 61976), request, null);
		}

		/// <summary>
		/// A request to add a new role.
		/// </summary>
		/// <remarks>
		/// *Source: [Manager] [Galdezo.Server.dll:API.Role]*
		/// </remarks>
		[JsonObject(MemberSerialization.OptIn)]
		public class AddRequest : RequestBase
		{
			/// <summary>
			/// The role name.
			/// </summary>
			[JsonProperty(Required = true)]
			public string name;
			
			/// <summary>
			/// The role description.
			/// </summary>
			[JsonProperty]
			public string description;

			/// <summary>
			/// A list of privileges that this role contains.
			/// </summary>
			[JsonProperty]
			public string[] privileges;

			[JsonProperty]
			public RoleType type = RoleType.Zone;
		}

		/// <summary>
		/// A response with the identifier to the newly created role.
		/// </summary>
		/// <remarks>
		/// *Source: [Manager] [Galdezo.Server.dll:API.Role]*
		/// </remarks>
		[JsonObject(MemberSerialization.OptIn)]
		public class AddResponse : ResponseBase
		{
			/// <summary>
			/// Identifier of the newly created role.
			/// </summary>
			[JsonProperty]
			public Guid roleId;
		}

		/// <summary>
		/// A request to copy an existing role.
		/// </summary>
		/// <remarks>
		/// *Source: [Manager] [Galdezo.Server.dll:API.Role]*
		/// </remarks>
		[JsonObject(MemberSerialization.OptIn)]
		public class CopyRequest : RequestBase
		{
			/// <summary>
			/// The role identifier to copy.
			/// </summary>
			[JsonProperty(Required = true)]
			public Guid roleId;

			[JsonProperty]
			public RoleType? type;

			/// <summary>
			/// The copy name.
			/// </summary>
			[JsonProperty]
			public string name;
		}

		/// <summary>
		/// A response with the identifier to the newly created copy.
		/// </summary>
		/// <remarks>
		/// *Source: [Manager] [Galdezo.Server.dll:API.Role]*
		/// </remarks>
		[JsonObject(MemberSerialization.OptIn)]
		public class CopyResponse : ResponseBase
		{
			/// <summary>
			/// Identifier of the newly created role copy.
			/// </summary>
			[JsonProperty]
			public Guid roleId;
		}

		/// <summary>
		/// A request to retrieve information about a specific role.
		/// </summary>
		/// <remarks>
		/// *Source: [Manager] [Galdezo.Server.dll:API.Role]*
		/// </remarks>
		[JsonObject(MemberSerialization.OptIn)]
		public class GetRequest : RequestBase
		{
			/// <summary>
			/// Role identifier to return information about.
			/// </summary>
			[JsonProperty(Required = true)]
			public Guid roleId;
		}

		/// <summary>
		/// A response with information about the role.
		/// </summary>
		/// <remarks>
		/// *Source: [Manager] [Galdezo.Server.dll:API.Role]*
		/// </remarks>
		[JsonObject(MemberSerialization.OptIn)]
		public class GetResponse : ResponseBase
		{
			/// <summary>
			/// Role name.
			/// </summary>
			[JsonProperty]
			public string name;
			
			/// <summary>
			/// Role description.
			/// </summary>
			[JsonProperty]
			public string description;
			
			/// <summary>
			/// Type of role.
			/// </summary>
			[JsonProperty]
			public RoleType type;
			
			/// <summary>
			/// Is this a system role - can this role be be changed or updated.
			/// </summary>
			[JsonProperty]
			public Boolean system;

			/// <summary>
			/// Role privileges.
			/// </summary>
			[JsonProperty]
			public string[] privileges;
		}

		/// <summary>
		/// A request for a list of roles based.
		/// </summary>
		/// <remarks>
		/// *Source: [Manager] [Galdezo.Server.dll:API.Role]*
		/// </remarks>
		[JsonObject(MemberSerialization.OptIn)]
		public class ListRequest : List.Request
		{
			/// <summary>
			/// Filter responses to a specific zone.
			/// </summary>
			[JsonProperty]
			public Guid? zoneId;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class ListResponseEntry
		{
			/// <summary>
			/// Role identifier.
			/// </summary>
			[JsonProperty]
			public Guid roleId;
			
			/// <summary>
			/// Role name.
			/// </summary>
			[JsonProperty]
			public string name;
			
			/// <summary>
			/// Is this a system role - can this role be be changed or updated.
			/// </summary>
			[JsonProperty]
			public Boolean system;
			
			/// <summary>
			/// Type of role.
			/// </summary>
			[JsonProperty]
			public RoleType type;
		}

		/// <summary>
		/// A response with a list of roles.
		/// </summary>
		/// <remarks>
		/// *Source: [Manager] [Galdezo.Server.dll:API.Role]*
		/// </remarks>
		[JsonObject(MemberSerialization.OptIn)]
		public class ListResponse : ResponseBase
		{
			/// <summary>
			/// Total roles found.
			/// </summary>
			[JsonProperty]
			public Int32 count;

			/// <summary>
			/// A list of roles.
			/// </summary>
			[JsonProperty]
			public List<ListResponseEntry> roles = new List<ListResponseEntry>();
		}

		/// <summary>
		/// A request to make changes to a specific role.
		/// </summary>
		/// <remarks>
		/// *Source: [Manager] [Galdezo.Server.dll:API.Role]*
		/// </remarks>
		[JsonObject(MemberSerialization.OptIn)]
		public class ModifyRequest : RequestBase
		{
			/// <summary>
			/// Role identifier to modify.
			/// </summary>
			[JsonProperty(Required = true)]
			public Guid roleId;
			
			/// <summary>
			/// New name.
			/// </summary>
			[JsonProperty]
			public string name;
			
			/// <summary>
			/// New descriptions.
			/// </summary>
			[JsonProperty]
			public string description;
			
			/// <summary>
			/// New list of privileges that this role contains.
			/// </summary>
			[JsonProperty]
			public string[] privileges;
		}

		/// <summary>
		/// A request to remove a specific role.
		/// </summary>
		/// <remarks>
		/// *Source: [Manager] [Galdezo.Server.dll:API.Role]*
		/// </remarks>
		[JsonObject(MemberSerialization.OptIn)]
		public class RemoveRequest : RequestBase
		{
			/// <summary>
			/// Role identifier to remove.
			/// </summary>
			[JsonProperty(Required = true)]
			public Guid roleId;
		}
	}
}
