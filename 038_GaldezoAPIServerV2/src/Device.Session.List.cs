/*
 * Lists sessions: Session.List sends device_session_list and casts the reply to ListResponse.
 * Unlike the other list requests, this ListRequest derives from RequestBase rather than
 * List.Request, and the reply has no count.
 */
using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.API.Server.V2 {

	public static partial class Device {

		public static class Session {

			public static ListResponse List(ApiContext context, ListRequest request) {
				return (ListResponse)api.Call(context, "device_session_list", request, typeof(ListResponse));
			}

			[JsonObject(MemberSerialization.OptIn)]
			public class ListRequest : RequestBase {
				/// <summary>
				/// Nullable, so the request can be sent without naming a device.
				/// </summary>
				[JsonProperty]
				public Guid? deviceId;
			}

			[JsonObject(MemberSerialization.OptIn)]
			public class ListResponseEntry {
				[JsonProperty]
				public Guid? sessionId;
				[JsonProperty]
				public Common.Identity identity;
				/// <summary>
				/// An int, separate from the Guid? sessionId in the same entry.
				/// </summary>
				[JsonProperty]
				public int? deviceSessionId;
			}

			[JsonObject(MemberSerialization.OptIn)]
			public class ListResponse : ResponseBase {
				[JsonProperty]
				public List<ListResponseEntry> sessions = new List<ListResponseEntry>();
			}
		}
	}
}
