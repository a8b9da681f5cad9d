/*
 * Creates a credential: Add sends AddRequest as credential_add and casts the reply to AddResponse,
 * which returns the new credentialId.
 */
using Galdezo.Json;
using System;

namespace Galdezo.API.Server.V2 {

	public static partial class Credential {

		public static AddResponse Add(ApiContext context, AddRequest request) {
			return (AddResponse)api.Call(context, "credential_add", request, typeof(AddResponse));
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class AddRequest : RequestBase {
			/// <summary>
			/// Not marked Required, unlike name and username, so if left unset it holds
			/// CredentialType's default value.
			/// </summary>
			[JsonProperty]
			public CredentialType type;
			[JsonProperty(Required = true)]
			public string name;
			[JsonProperty(Required = true)]
			public string username;
			[JsonProperty]
			public string password;
			[JsonProperty]
			public string options;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class AddResponse : ResponseBase {
			[JsonProperty]
			public Guid credentialId;
		}
	}
}
