using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
	public static partial class Entity
	{
		/// <summary>
		/// Entity roles allow you to restrict and control what identities can do with an entity 
		/// </summary>
		public static class Role
		{
			/// <summary>
			/// Gets a single entity role 
			/// </summary>
			public static Role.GetResponse Get(API.Common.ApiContext context, Role.GetRequest request)
			{
				return (Role.GetResponse)APIRequest(context, "Entity/Role/Get", request, typeof(Role.GetResponse));
			}
			
			/// <summary>
			/// Gets all or some entity roles 
			/// </summary>
			public static Role.ListResponse List(API.Common.ApiContext context, Role.ListRequest request)
			{
				return (Role.ListResponse)APIRequest(context, "Entity/Role/List", request, typeof(Role.ListResponse));
			}
			
			/// <summary>
			/// Add/Set an entity role 
			/// </summary>
			public static void Set(API.Common.ApiContext context, Role.SetRequest request)
			{
				APIRequest(context, "Entity/Role/Set", request);
			}
			
			/// <summary>
			/// Removes an entity role 
			/// </summary>
			public static void Unset(API.Common.ApiContext context, Role.UnsetRequest request)
			{
				APIRequest(context, "Entity/Role/Unset", request);
			}
			
			/// <summary>
			/// Request object for Role.Get()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class GetRequest : RequestBase
			{
				/// <summary>
				/// EntityId
				/// </summary>
				[JsonProperty(Required = true)]
				public Guid entityId;

				/// <summary>
				/// Identity
				/// </summary>
				[JsonProperty(Required = true)]
				public string identity;
			}

			/// <summary>
			/// Response object for Role.Get()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class GetResponse : API.Common.ResponseBase
			{
				[JsonProperty()]
				public Guid? roleId;
			}

			/// <summary>
			/// Request object for Role.List()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class ListRequest : List.Request
			{
				/// <summary>
				/// EntityId
				/// </summary>
				[JsonProperty()]
				public Guid? entityId;

				/// <summary>
				/// EntityIds
				/// </summary>
				[JsonProperty()]
				public Guid[] entities;

				/// <summary>
				/// ZoneId
				/// </summary>
				[JsonProperty()]
				public Guid? zoneId;

				/// <summary>
				/// RoleId
				/// </summary>
				[JsonProperty()]
				public Guid? roleId;
			}

			/// <summary>
			/// Response entry for Role.List()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class ListResponseEntry
			{
				[JsonProperty()]
				public Guid entityId;

				[JsonProperty()]
				public JsonEntityBase entity;

				[JsonProperty()]
				public JsonIdentityBase identity;

				[JsonProperty()]
				public Guid roleId;

				[JsonProperty()]
				public string name;
			}

			/// <summary>
			/// Response object for Role.List()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class ListResponse : API.Common.ResponseBase
			{
				[JsonProperty()]
				public int count;

				[JsonProperty()]
				public List<ListResponseEntry> entityRoles = new List<ListResponseEntry>();
			}

			/// <summary>
			/// Request object for Role.Set()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class SetRequest : RequestBase
			{
				/// <summary>
				/// EntityId
				/// </summary>
				[JsonProperty(Required = true)]
				public Guid entityId;

				/// <summary>
				/// Identity
				/// </summary>
				[JsonProperty(Required = true)]
				public string identity;

				/// <summary>
				/// RoleId
				/// </summary>
				[JsonProperty(Required = true)]
				public Guid roleId;
			}

			/// <summary>
			/// Request object for Role.Unset()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class UnsetRequest : RequestBase
			{
				/// <summary>
				/// EntityId
				/// </summary>
				[JsonProperty(Required = true)]
				public Guid entityId;

				/// <summary>
				/// Identity
				/// </summary>
				[JsonProperty(Required = true)]
				public string identity;
			}
		}
	}
}
