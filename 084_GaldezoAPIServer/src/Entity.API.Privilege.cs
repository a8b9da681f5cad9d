using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
	public static partial class Entity
	{
		/// <summary>
		/// Privilege management system
		/// </summary>
		public static class Privilege
		{
			/// <summary>
			/// Get entity privileges 
			/// </summary>
			public static Privilege.ListResponse List(API.Common.ApiContext context, Privilege.ListRequest request)
			{
				return (Privilege.ListResponse)APIRequest(context, "Entity/Privilege/List", request, typeof(Privilege.ListResponse));
			}
			
			/// <summary>
			/// Add entity privileges 
			/// </summary>
			public static void Set(API.Common.ApiContext context, Privilege.SetRequest request)
			{
				APIRequest(context, "Entity/Privilege/Set", request);
			}
			
			/// <summary>
			/// Remove all entity privileges 
			/// </summary>
			public static void Unset(API.Common.ApiContext context, Privilege.UnsetRequest request)
			{
				APIRequest(context, "Entity/Privilege/Unset", request);
			}
			
			/// <summary>
			/// Request object for Privilege.List()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class ListRequest : RequestBase
			{
				/// <summary>
				/// EntityId
				/// </summary>
				[JsonProperty(Required = true)]
				public Guid entityId;
			}

			/// <summary>
			/// Response entry for Privilege.List()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class ListResponseEntry
			{
				[JsonProperty()]
				public JsonIdentityBase identity;

				[JsonProperty()]
				public string[] privileges;
			}

			/// <summary>
			/// Response object for Privilege.List()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class ListResponse : API.Common.ResponseBase
			{
				[JsonProperty()]
				public List<ListResponseEntry> privileges = new List<ListResponseEntry>();
			}

			/// <summary>
			/// Request object for Privilege.Set()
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
				/// Privileges
				/// </summary>
				[JsonProperty()]
				public string[] privileges;
			}

			/// <summary>
			/// Request object for Privilege.Unset()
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
