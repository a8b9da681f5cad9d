/*
 * Registers a device: the method named Get sends RegisterRequest as device_register and casts the
 * reply to RegisterResponse. It shares the name Get with other Device methods, so which operation
 * runs depends on the request type passed in.
 */
using Galdezo.Json;
using System;

namespace Galdezo.API.Server.V2 {

	public static partial class Device {

		public static RegisterResponse Get(ApiContext context, RegisterRequest request) {
			return (RegisterResponse)api.Call(context, "device_register", request, typeof(RegisterResponse));
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class RegisterRequest : RequestBase {
			/// <summary>
			/// Every field is optional, and sessionId is nullable, so it can stay null.
			/// </summary>
			[JsonProperty]
			public Guid? sessionId;
			[JsonProperty]
			public string name;
			[JsonProperty]
			public string fqdn;
			[JsonProperty]
			public string ip;
			[JsonProperty]
			public string mac;
			[JsonProperty]
			public string agentVersion;
			[JsonProperty]
			public string platform;
			[JsonProperty]
			public string platformArch;
			[JsonProperty]
			public int? platformType;
			[JsonProperty]
			public string platformVersion;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class RegisterResponse : ResponseBase {
			/// <summary>
			/// All three Guid results are nullable, so the reply can lack a zone, location or
			/// device ID.
			/// </summary>
			[JsonProperty]
			public Guid? zoneId;
			[JsonProperty]
			public Guid? locationId;
			[JsonProperty]
			public string identity;
			[JsonProperty]
			public Guid? deviceId;
		}
	}
}
