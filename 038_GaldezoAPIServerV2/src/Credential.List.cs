/*
 * Lists credentials: List sends ListRequest as credential_list and casts the reply to
 * ListResponse. The reply is a count plus one entry per credential, each with GetResponse's fields
 * and the credentialId.
 */
using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.API.Server.V2 {

	public static partial class Credential {

		public static ListResponse List(ApiContext context, ListRequest request) {
			return (ListResponse)api.Call(context, "credential_list", request, typeof(ListResponse));
		}

		/// <summary>
		/// Adds no fields to List.Request.
		/// </summary>
		[JsonObject(MemberSerialization.OptIn)]
		public class ListRequest : List.Request {
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class ListResponseEntry {
			[JsonProperty]
			public Guid credentialId;
			[JsonProperty]
			public CredentialType type;
			[JsonProperty]
			public string name;
			[JsonProperty]
			public string username;
			[JsonProperty]
			public string options;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class ListResponse : ResponseBase {
			[JsonProperty]
			public int count;
			/// <summary>
			/// Initialized empty, so a new response's collection is not null; count is a separate
			/// field and is not computed from this list.
			/// </summary>
			[JsonProperty]
			public List<ListResponseEntry> credentials = new List<ListResponseEntry>();
		}
	}
}
