/*
 * Starts a refresh of one connector: Refresh sends connector_refresh with the connector ID and a
 * ConnectorScheduleType, then casts the reply to RefreshResponse.
 */
using Galdezo.Json;
using System;

namespace Galdezo.API.Server.V2 {

	public static partial class Connector {

		public static RefreshResponse Refresh(ApiContext context, RefreshRequest request) {
			return (RefreshResponse)api.Call(context, "connector_refresh", request, typeof(RefreshResponse));
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class RefreshRequest : RequestBase {
			[JsonProperty(Required = true)]
			public Guid connectorId;	// the ID of the connector to refresh
			[JsonProperty(Required = true)]
			public ConnectorScheduleType type;
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class RefreshResponse : ResponseBase {
			/// <summary>
			/// The reply carries only this task ID and no connector data.
			/// </summary>
			[JsonProperty]
			public Guid taskId;
		}
	}
}
