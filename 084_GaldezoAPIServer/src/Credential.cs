/*
 * Client wrappers for the credential endpoints: each request is posted as JSON through
 * ApiContext.API to a "credential/..." path, and the reply comes back as the matching response
 * type. Unlike Connector, every call here, Modify and Remove included, returns a typed response,
 * and those two response classes add nothing to ResponseBase. Passwords appear only in AddRequest
 * and ModifyRequest. GetResponse and ListResponseEntry have no password field, so a password
 * cannot be read back through these types.
 */
using Galdezo.Json;
using Galdezo.API.Common;
using System;
using System.Collections.Generic;

namespace Galdezo.API.Server
{
	public static class Credential
	{
		#region AddRequest
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class AddRequest : RequestBase
		{
			/// <summary>
			/// Not marked required, unlike name and username, so an unset value stays at the enum's
			/// default.
			/// </summary>
			[JsonProperty]
			public CredentialType type;

			[JsonProperty(Required = true)]
			public String name;

			[JsonProperty(Required = true)]
			public String username;

			[JsonProperty]
			public String password;

			[JsonProperty]
			public String options;
		}
		#endregion

		#region AddResponse
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class AddResponse : ResponseBase
		{
			[JsonProperty]
			public Guid credentialId;
		}
		#endregion

		#region GetRequest
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class GetRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid credentialId;
		}
		#endregion

		#region GetResponse
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class GetResponse : ResponseBase
		{
			[JsonProperty]
			public CredentialType type;

			[JsonProperty]
			public String name;

			[JsonProperty]
			public String username;

			[JsonProperty]
			public String options;
		}
		#endregion

		#region ListRequest
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ListRequest : List.Request
		{ }
		#endregion

		#region ListResponse
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ListResponseEntry
		{
			[JsonProperty]
			public Guid credentialId;

			[JsonProperty]
			public CredentialType type;

			[JsonProperty]
			public String name;

			[JsonProperty]
			public String username;

			[JsonProperty]
			public String options;
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ListResponse : ResponseBase
		{
			/// <summary>
			/// count is a separate field from credentials, and nothing here ties it to
			/// credentials.Count.
			/// </summary>
			[JsonProperty]
			public int						count;

			[JsonProperty]
			public List<ListResponseEntry>	credentials = new List<ListResponseEntry>();
		}
		#endregion

		#region ModifyRequest
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ModifyRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid credentialId;

			/// <summary>
			/// Every field except credentialId is a string with no required marker, so a caller can
			/// leave any of them null.
			/// </summary>
			[JsonProperty]
			public String name;

			[JsonProperty]
			public String username;

			[JsonProperty]
			public String password;

			[JsonProperty]
			public String options;
		}
		#endregion

		#region ModifyResponse
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class ModifyResponse : ResponseBase
		{ }
		#endregion

		#region RemoveRequest
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class RemoveRequest : RequestBase
		{
			[JsonProperty(Required = true)]
			public Guid credentialId;
		}
		#endregion

		#region RemoveResponse
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class RemoveResponse : ResponseBase
		{ }
		#endregion

		#region Methods
		/// <summary>
		/// Each method casts the result of context.API to the Type it passed, so a reply
		/// materialized as another type would throw InvalidCastException.
		/// </summary>
		public static AddResponse		Add(ApiContext context, AddRequest request) 		=> (AddResponse)context.API("credential/add", request, typeof(AddResponse));
		public static GetResponse		Get(ApiContext context, GetRequest request) 		=> (GetResponse)context.API("credential/get", request, typeof(GetResponse));
		public static ListResponse		List(ApiContext context, ListRequest request) 		=> (ListResponse)context.API("credential/list", request, typeof(ListResponse));
		public static ModifyResponse	Modify(ApiContext context, ModifyRequest request)	=> (ModifyResponse)context.API("credential/modify", request, typeof(ModifyResponse));
		public static RemoveResponse	Remove(ApiContext context, RemoveRequest request)	=> (RemoveResponse)context.API("credential/remove", request, typeof(RemoveResponse));
		#endregion
	}
}
