/*
 * One filter condition: a type, optional value and data, a numeric operator and context, settings
 * and attributes. Filters are grouped into FilterSet lists inside Filters.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class Filter
	{
		[JsonProperty(Name="id")]
		public Guid ID { get; set; }

		[JsonProperty(Name="type")]
		public string Type { get; set; }

		[JsonProperty(Name="value", Ignore=IgnoreCondition.WhenNull)]
		public string Value { get; set; }

		/// <summary>
		/// Value is dropped only when null, while Data and Settings use the empty condition.
		/// </summary>
		[JsonProperty(Name="data", Ignore=IgnoreCondition.WhenEmpty)]
		public string Data { get; set; }

		[JsonProperty(Name="operator")]
		public int Operator { get; set; }

		[JsonProperty(Name="context")]
		public int Context { get; set; }
		
		[JsonProperty(Name="settings", Ignore=IgnoreCondition.WhenEmpty)]
		public Dictionary<string, object> Settings { get; set; }

		[JsonProperty(Name="attributes", Ignore=IgnoreCondition.WhenEmpty)]
		public List<Attribute> Attributes { get; private set; } = new List<Attribute>();
	}
}
