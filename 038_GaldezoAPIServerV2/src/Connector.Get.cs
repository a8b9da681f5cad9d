/*
 * Fetches one connector by ID: Get passes GetRequest to api.Call as connector_get and casts the
 * result to GetResponse, which carries the same fields as AddRequest plus lastRun.
 */
using Galdezo.Json;
using System;

namespace Galdezo.API.Server.V2 {

	public static partial class Connector {

		public static GetResponse Get(ApiContext context, GetRequest request) {
			// A null result passes this cast as null, while an object of any type other than
			// GetResponse throws InvalidCastException.
			return (GetResponse)api.Call(context, "connector_get", request, typeof(GetResponse));
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class GetRequest : RequestBase {
			[JsonProperty(Required = true)]
			public Guid connectorId;	// the ID of the connector
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class GetResponse : ResponseBase {
			[JsonProperty]
			public string name;			// the name of the connector
			[JsonProperty]
			public bool enabled;
			[JsonProperty]
			public string type;
			[JsonProperty]
			public string data;
			/// <summary>
			/// Nullable, so the reply can hold null here instead of a date.
			/// </summary>
			[JsonProperty]
			public DateTime? lastRun;
			[JsonProperty]
			public ConnectorMethod method;
			[JsonProperty]
			public ConnectorPackageType packageType;
			[JsonProperty]
			public string prefix;
			[JsonProperty]
			public string entitlements;
			[JsonProperty]
			public string snapshots;
		}
	}
}
