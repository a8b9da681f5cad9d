/*
 * Updates an existing connector: Modify sends ModifyRequest as connector_modify and, because no
 * response type is passed, returns nothing to its caller.
 */
using Galdezo.Json;
using System;

namespace Galdezo.API.Server.V2 {

	public static partial class Connector {

		public static void Modify(ApiContext context, ModifyRequest request) {
			api.Call(context, "connector_modify", request);
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class ModifyRequest : RequestBase {
			[JsonProperty(Required = true)]
			public Guid connectorId;	// the ID of the connector
			[JsonProperty]
			public string name;
			/// <summary>
			/// The value-type fields are nullable, so leaving them unset sends null instead of
			/// false or the enum's default member.
			/// </summary>
			[JsonProperty]
			public bool? enabled;
			[JsonProperty]
			public string data;
			[JsonProperty]
			public ConnectorMethod? method;
			[JsonProperty]
			public ConnectorPackageType? packageType;
			[JsonProperty]
			public string prefix;
			[JsonProperty]
			public string entitlements;
			[JsonProperty]
			public string snapshots;
		}
	}
}
