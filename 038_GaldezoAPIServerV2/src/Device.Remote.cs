/*
 * Queries devices through device_remote: the Get overload that takes RemoteRequest casts the reply
 * to RemoteResponse. The reply nests three levels: a list of RemoteDeviceInfo, each holding a
 * RemotePlatform and a list of RemotePackageInfo.
 */
using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.API.Server.V2 {

	public static partial class Device {

		public static RemoteResponse Get(ApiContext context, RemoteRequest request) {
			return (RemoteResponse)api.Call(context, "device_remote", request, typeof(RemoteResponse));
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class RemoteRequest : RequestBase {
			/// <summary>
			/// Both selectors are optional: identity may be null and deviceId is nullable.
			/// </summary>
			[JsonProperty]
			public string identity;
			[JsonProperty]
			public Guid? deviceId;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class RemotePackageInfo {
			[JsonProperty]
			public Guid packageId;
			[JsonProperty]
			public Guid? icon;
			/// <summary>
			/// version is a Guid here, not a version string.
			/// </summary>
			[JsonProperty]
			public Guid version;
			[JsonProperty]
			public string name;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class RemotePlatform {
			/// <summary>
			/// An int session number, distinct from the Guid? sessionId that RegisterRequest sends.
			/// </summary>
			[JsonProperty]
			public int sessionId;
			[JsonProperty]
			public string username;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class RemoteDeviceInfo {
			[JsonProperty]
			public Guid deviceId;
			[JsonProperty]
			public RemotePlatform platform;
			[JsonProperty]
			public string name;
			/// <summary>
			/// An array, so one device can report several addresses, whereas Device.GetResponse
			/// holds a single ip string.
			/// </summary>
			[JsonProperty]
			public string[] ip;
			[JsonProperty]
			public string fqdn;
			[JsonProperty]
			public List<RemotePackageInfo> packages = new List<RemotePackageInfo>();
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class RemoteResponse : ResponseBase {
			[JsonProperty]
			public List<RemoteDeviceInfo> devices = new List<RemoteDeviceInfo>();
		}
	}
}
