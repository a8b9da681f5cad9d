/*
 * Removes a device: Remove sends device_remove with the required deviceId and, because no response
 * type is passed, returns nothing.
 */
using Galdezo.Json;
using System;

namespace Galdezo.API.Server.V2 {

	public static partial class Device {

		public static void Remove(ApiContext context, RemoveRequest request) {
			api.Call(context, "device_remove", request);
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class RemoveRequest : RequestBase {
			[JsonProperty(Required = true)]
			public Guid deviceId;
		}
	}
}
