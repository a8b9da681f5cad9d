/*
 * Defines request and response payloads for the portal credential operations: get, list, remove
 * and set. Each static method takes an ApiContext plus its request type and passes the request to
 * context.manager.Execute under a credential route, returning the result typed as the matching
 * response. The credentialId from a ListResponse entry is the key that the Get, Remove and Set
 * requests take.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
	public static partial class Portal
	{
		//Functions related to user credentials (used to login and launch packages)
		public static class Credential
		{
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetRequest : RequestBase
			{
				/// <summary>
				/// Marked to be skipped when null; whether it is null decides whether the response
				/// carries a password.
				/// </summary>
				[JsonProperty(Ignore = IgnoreCondition.WhenNull)]
				public Guid? actionId;
				[JsonProperty(Required = true)]
				public Guid credentialId;
			}
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class GetResponse : ResponseBase
			{
				[JsonProperty]
				public string username;
				[JsonProperty]
				public string password; //Only when actionId==null
			}
			public static GetResponse Get(ApiContext context, GetRequest request)
			{
				return context.manager.Execute<GetResponse>("server/portal/credential_get", request);
			}

			/// <summary>
			/// Carries nothing beyond RequestBase, because listing takes no parameters.
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListRequest : RequestBase { }
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponseEntry
			{
				[JsonProperty]
				public Guid credentialId;
				[JsonProperty]
				public string name;
			}
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponse : ResponseBase
			{
				[JsonProperty]
				public List<ListResponseEntry> credentials = new List<ListResponseEntry>();
			}
			public static ListResponse List(ApiContext context, ListRequest request)
			{
				return context.manager.Execute<ListResponse>("server/portal/credential_list", request);
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class RemoveRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid credentialId;
			}
			/// <summary>
			/// Adds no fields to ResponseBase.
			/// </summary>
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class RemoveResponse : ResponseBase { }
			public static RemoveResponse Remove(ApiContext context, RemoveRequest request)
			{
				return context.manager.Execute<RemoveResponse>("server/portal/credential_remove", request);
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class SetRequest : RequestBase
			{
				[JsonProperty(Required = true)]
				public Guid credentialId;
				/// <summary>
				/// Unlike credentialId, password is not marked Required.
				/// </summary>
				[JsonProperty]
				public string password;
			}
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class SetResponse : ResponseBase { }
			public static SetResponse Set(ApiContext context, SetRequest request)
			{
				return context.manager.Execute<SetResponse>("server/portal/credential_set", request);
			}
		}
	}
}
