/*
 * Holds only data types, for the request and reply of listing the packages of one connector.
 * Nesting them in Package keeps its ListRequest, ListResponseEntry and ListResponse apart from
 * Connector's list types of the same names.
 */
using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.API.Server.V2 {

	public static partial class Connector {

		public static class Package {

			[JsonObject(MemberSerialization.OptIn)]
			public class ListRequest : List.Request {
				[JsonProperty(Required = true)]
				public Guid connectorId; // the ID of the connector to list packages for
			}

			[JsonObject(MemberSerialization.OptIn)]
			public class ListResponseEntry {
				[JsonProperty]
				public Guid packageId;
				[JsonProperty]
				public Guid? icon;
				[JsonProperty]
				public string name;
				/// <summary>
				/// managed, settings and entitlements are plain flags here, unlike the string
				/// entitlements field on connectors.
				/// </summary>
				[JsonProperty]
				public bool managed;
				[JsonProperty]
				public bool settings;
				[JsonProperty]
				public bool entitlements;
			}

			[JsonObject(MemberSerialization.OptIn)]
			public class ListResponse : ResponseBase {
				[JsonProperty]
				public int count;
				[JsonProperty]
				public List<ListResponseEntry> packages = new List<ListResponseEntry>();
			}
		}
	}
}
