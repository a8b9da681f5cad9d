/*
 * Declares the JSON contracts for listing the packages attached to one connector. ListRequest
 * extends the shared List.Request with a required connectorId, and ListResponse returns a count
 * plus one ListResponseEntry per package. Because serialization is opt-in, only members tagged
 * JsonProperty travel on the wire.
 */
using Galdezo.Json;
using Galdezo.API.Common;
using System;
using System.Collections.Generic;

namespace Galdezo.API.Server
{
	public static partial class Connector
	{
		public static class Package
		{
			#region ListRequest
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListRequest : List.Request
			{
				[JsonProperty(Required = true)]
				public Guid connectorId;
			}
			#endregion

			#region ListResponse
			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponseEntry
			{
				[JsonProperty]
				public Guid packageId;

				[JsonProperty]
				public Guid? icon;

				[JsonProperty]
				public String name;

				[JsonProperty]
				public bool managed;

				[JsonProperty]
				public bool settings;

				[JsonProperty]
				public bool entitlements;
			}

			[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
			public class ListResponse : ResponseBase
			{
				[JsonProperty]
				public int								count;

				/// <summary>
				/// Initialized empty so code reading a newly constructed response can iterate
				/// without a null check.
				/// </summary>
				[JsonProperty]
				public List<ListResponseEntry>	packages = new List<ListResponseEntry>();
			}
			#endregion
		}
	}
}
