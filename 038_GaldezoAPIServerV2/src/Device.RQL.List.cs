/*
 * Lists devices: List sends ListRequest as device_list and casts the reply to ListResponse, which
 * holds a count and one entry per device. ListRequest adds an optional text field to List.Request.
 */
using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.API.Server.V2 {

	public static partial class Device {

		public static ListResponse List(ApiContext context, ListRequest request) {
			return (ListResponse)api.Call(context, "device_list", request, typeof(ListResponse));
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class ListRequest : List.Request {
			[JsonProperty]
			public string text;
		}

		/// <summary>
		/// Entries differ from GetResponse: they add deviceId and version but leave out model,
		/// manufacturer and agentVersion.
		/// </summary>
		[JsonObject(MemberSerialization.OptIn)]
		public class ListResponseEntry {
			[JsonProperty]
			public Guid deviceId;
			[JsonProperty]
			public string name;
			[JsonProperty]
			public string fqdn;
			[JsonProperty]
			public string ip;
			[JsonProperty]
			public string version;
			[JsonProperty]
			public string platform;
			[JsonProperty]
			public string platformName;
			[JsonProperty]
			public int? platformType;
			[JsonProperty]
			public string platformVersion;
			[JsonProperty]
			public DateTime? lastContact;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class ListResponse : ResponseBase {
			[JsonProperty]
			public int count;
			/// <summary>
			/// Starts empty, and count is set separately rather than derived from this list's
			/// length.
			/// </summary>
			[JsonProperty]
			public List<ListResponseEntry> devices = new List<ListResponseEntry>();
		}
	}
}
