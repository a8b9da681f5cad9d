/*
 * Unregisters a device: Unregister sends device_unregister with a request that adds no fields to
 * RequestBase, and it returns nothing.
 */
using Galdezo.Json;

namespace Galdezo.API.Server.V2 {

	public static partial class Device {

		public static void Unregister(ApiContext context, UnregisterRequest request) {
			api.Call(context, "device_unregister", request);
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class UnregisterRequest : RequestBase {
		}
	}
}
