using System;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
	public static partial class Entity
	{
		/// <summary>
		/// A system to store various key-value pairs for Entities As well as to be used in TaskSequences.
		/// </summary>
		public static class Attribute
		{
			/// <summary>
			/// Unsets an attribute value for Entity
			/// </summary>
			public static void Unset(API.Common.ApiContext context, Attribute.UnsetRequest request)
			{
				APIRequest(context, "Entity/Attribute/Unset", request);
			}
			
			/// <summary>
			/// Request object for Attribute.Unset()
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
				/// Attribute name
				/// </summary>
				[JsonProperty(Required = true)]
				public string name;
			}
		}
	}
}
