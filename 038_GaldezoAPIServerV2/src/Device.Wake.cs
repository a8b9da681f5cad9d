/*
 * Wakes devices: Wake sends device_wake with an array of device IDs and casts the reply to
 * WakeResponse.
 */
using Galdezo.Json;
using System;

namespace Galdezo.API.Server.V2 {

	public static partial class Device {

		public static WakeResponse Wake(ApiContext context, WakeRequest request) {
			return (WakeResponse)api.Call(context, "device_wake", request, typeof(WakeResponse));
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class WakeRequest : RequestBase {
			/// <summary>
			/// Required, and an array, so one call can name several devices.
			/// </summary>
			[JsonProperty(Required = true)]
			public Guid[] devices;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class WakeResponse : ResponseBase {
			[JsonProperty]
			public Guid taskId;		// the task ID that was queued to perform the wake
		}
	}
}
