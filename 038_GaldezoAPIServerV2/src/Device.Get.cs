/*
 * Reads one device by ID: Get sends device_get and casts the reply to GetResponse. Device also has
 * Get overloads that take RegisterRequest and RemoteRequest, so the compiler picks this one only
 * when the argument is a GetRequest.
 */
using Galdezo.Json;
using System;

namespace Galdezo.API.Server.V2 {

	public static partial class Device {

		public static GetResponse Get(ApiContext context, GetRequest request) {
			return (GetResponse)api.Call(context, "device_get", request, typeof(GetResponse));
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class GetRequest : RequestBase {
			[JsonProperty(Required = true)]
			public Guid deviceId;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class GetResponse : ResponseBase {
			[JsonProperty]
			public string name;
			[JsonProperty]
			public string fqdn;
			[JsonProperty]
			public string ip;
			[JsonProperty]
			public string platform;
			[JsonProperty]
			public string platformName;
			/// <summary>
			/// Nullable, so the reply can hold null here instead of zero.
			/// </summary>
			[JsonProperty]
			public int? platformType;
			[JsonProperty]
			public string platformVersion;
			[JsonProperty]
			public string model;
			[JsonProperty]
			public string manufacturer;
			[JsonProperty]
			public string agentVersion;
			/// <summary>
			/// Nullable like platformType, so the reply can carry no contact time.
			/// </summary>
			[JsonProperty]
			public DateTime? lastContact;
		}
	}
}
