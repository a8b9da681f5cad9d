/*
 * Creates a connector: Add hands the caller's AddRequest to api.Call under the operation name
 * connector_add and casts what comes back to AddResponse, whose connectorId identifies the new
 * connector.
 */
using Galdezo.Json;
using System;

namespace Galdezo.API.Server.V2 {

	public static partial class Connector {

		public static AddResponse Add(ApiContext context, AddRequest request) {
			return (AddResponse)api.Call(context, "connector_add", request, typeof(AddResponse));
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class AddRequest : RequestBase {
			[JsonProperty(Required = true)]
			public string name;			// the display name for the connector
			[JsonProperty(Required = true)]
			public string type;
			[JsonProperty]
			public string data;
			[JsonProperty]
			public ConnectorMethod method;
			[JsonProperty]
			public string prefix;
			[JsonProperty]
			public string entitlements;
			[JsonProperty]
			public string snapshots;
			/// <summary>
			/// Because of the field initializers, a caller that sets neither enabled nor
			/// packageType still sends true and ConnectorPackageType.Unmanaged.
			/// </summary>
			[JsonProperty]
			public bool enabled = true;
			[JsonProperty]
			public ConnectorPackageType packageType = ConnectorPackageType.Unmanaged;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class AddResponse : ResponseBase {
			[JsonProperty]
			public Guid connectorId;
		}
	}
}
