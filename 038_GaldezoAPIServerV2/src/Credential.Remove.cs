/*
 * Deletes a credential: Remove sends credential_remove with the credential ID and casts the reply
 * to RemoveResponse, a type with no fields of its own, whereas Connector.Remove returns nothing.
 */
using Galdezo.Json;
using System;

namespace Galdezo.API.Server.V2 {

	public static partial class Credential {

		public static RemoveResponse Remove(ApiContext context, RemoveRequest request) {
			return (RemoveResponse)api.Call(context, "credential_remove", request, typeof(RemoveResponse));
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class RemoveRequest : RequestBase {
			[JsonProperty(Required = true)]
			public Guid credentialId;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class RemoveResponse : ResponseBase {
		}
	}
}
