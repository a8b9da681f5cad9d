/*
 * Updates a credential: Modify sends ModifyRequest as credential_modify and casts the reply to
 * ModifyResponse, which declares no fields of its own.
 */
using Galdezo.Json;
using System;

namespace Galdezo.API.Server.V2 {

	public static partial class Credential {

		public static ModifyResponse Modify(ApiContext context, ModifyRequest request) {
			return (ModifyResponse)api.Call(context, "credential_modify", request, typeof(ModifyResponse));
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class ModifyRequest : RequestBase {
			[JsonProperty(Required = true)]
			public Guid credentialId;
			/// <summary>
			/// Only credentialId is marked Required, and the four strings stay null when the caller
			/// does not set them.
			/// </summary>
			[JsonProperty]
			public string name;
			[JsonProperty]
			public string username;
			[JsonProperty]
			public string password;
			[JsonProperty]
			public string options;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class ModifyResponse : ResponseBase {
		}
	}
}
