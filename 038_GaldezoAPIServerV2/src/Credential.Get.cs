/*
 * Reads one credential by ID: Get sends credential_get and casts the reply to GetResponse.
 */
using Galdezo.Json;
using System;

namespace Galdezo.API.Server.V2 {

	public static partial class Credential {

		public static GetResponse Get(ApiContext context, GetRequest request) {
			return (GetResponse)api.Call(context, "credential_get", request, typeof(GetResponse));
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class GetRequest : RequestBase {
			[JsonProperty(Required = true)]
			public Guid credentialId;
		}

		/// <summary>
		/// Holds type, name, username and options but no password field, although AddRequest and
		/// ModifyRequest both carry one.
		/// </summary>
		[JsonObject(MemberSerialization.OptIn)]
		public class GetResponse : ResponseBase {
			[JsonProperty]
			public CredentialType type;
			[JsonProperty]
			public string name;
			[JsonProperty]
			public string username;
			[JsonProperty]
			public string options;
		}
	}
}
