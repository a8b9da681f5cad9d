using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
	public static partial class Entity
	{
		/// <summary>
		/// Licencing system
		/// </summary>
		public static class License
		{
			/// <summary>
			/// Lists entity licenses
			/// </summary>
			public static License.ListResponse List(API.Common.ApiContext context, License.ListRequest request)
			{
				return (License.ListResponse)APIRequest(context, "Entity/License/List", request, typeof(License.ListResponse));
			}
			
			/// <summary>
			/// Request object for License.List()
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
			/// Response entry for License.List()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class ListResponseEntry
			{
				[JsonProperty()]
				public Guid licenseId;

				[JsonProperty()]
				public string name;

				[JsonProperty()]
				public LicenseType type;

				[JsonProperty()]
				public LicenseUnit unit;

				[JsonProperty()]
				public int count;
			}

			/// <summary>
			/// Response object for License.List()
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
			public class ListResponse : API.Common.ResponseBase
			{
				[JsonProperty()]
				public List<ListResponseEntry> licenses = new List<ListResponseEntry>();
			}
		}
	}
}
