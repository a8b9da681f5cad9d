using Galdezo.Json;
using System;

namespace Galdezo.API.Server.V2 {

	public static partial class Connector {

		public static void Remove(ApiContext context, RemoveRequest request) {
			api.Call(context, "connector_remove", request);
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class RemoveRequest : RequestBase {
			[JsonProperty(Required = true)]
			public Guid connectorId;		// the ID of the connector to remove
			[JsonProperty(Required = true)]
			public bool removePackages;		// remove packages supplied by the connector
		}
	}
}
