/*
 * Event record with an id and type, optional status and identity, a creation time, optional data
 * and details, and the ids of the entities it concerns.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class Event
	{
		[JsonProperty(Name="id")]
		public Guid ID { get; set; }

		[JsonProperty(Name="type")]
		public string Type { get; set; }

		[JsonProperty(Name="status", Ignore=IgnoreCondition.WhenNull)]
		public string Status { get; set; }
		
		[JsonProperty(Name="identity", Ignore=IgnoreCondition.WhenNull)]
		public string Identity { get; set; }
		
		/// <summary>
		/// This has no ignore condition, unlike the optional fields around it.
		/// </summary>
		[JsonProperty(Name="created")]
		public DateTime CreatedAt { get; set; }

		[JsonProperty(Name="data", Ignore=IgnoreCondition.WhenNull)]
		public string Data { get; set; }

		[JsonProperty(Name="details", Ignore=IgnoreCondition.WhenNull)]
		public Dictionary<string, object> Details { get; set; }
		
		/// <summary>
		/// Unlike the other list properties, this setter is public, so the whole list can be
		/// replaced, even with null.
		/// </summary>
		[JsonProperty(Name="entities", Ignore=IgnoreCondition.WhenEmpty)]
		public List<Guid> Entities { get; set; } = new List<Guid>();
	}
}
