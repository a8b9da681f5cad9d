/*
 * Lists connectors: List sends ListRequest as connector_list and casts the reply to ListResponse,
 * which holds a count and one ListResponseEntry per connector. Each entry has the fields of
 * GetResponse except data, and it adds connectorId.
 */
using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.API.Server.V2 {

	public static partial class Connector {

		public static ListResponse List(ApiContext context, ListRequest request) {
			return (ListResponse)api.Call(context, "connector_list", request, typeof(ListResponse));
		}

		/// <summary>
		/// Declares no fields of its own, so everything it sends comes from List.Request.
		/// </summary>
		[JsonObject(MemberSerialization.OptIn)]
		public class ListRequest : List.Request {
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class ListResponseEntry {
			[JsonProperty]
			public Guid connectorId;
			[JsonProperty]
			public string name;
			[JsonProperty]
			public bool enabled;
			[JsonProperty]
			public string type;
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

		[JsonObject(MemberSerialization.OptIn)]
		public class ListResponse : ResponseBase {
			/// <summary>
			/// Set independently of connectors, since nothing here derives it from
			/// connectors.Count.
			/// </summary>
			[JsonProperty]
			public int count;
			/// <summary>
			/// Starts as an empty list, so a freshly built response has an empty collection rather
			/// than a null one.
			/// </summary>
			[JsonProperty]
			public List<ListResponseEntry> connectors = new List<ListResponseEntry>();
		}
	}
}
