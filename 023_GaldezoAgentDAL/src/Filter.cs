/*
 * Holds one filter condition as a JSON-mapped object. It carries a Guid ID, a Type string, an
 * optional Value, integer Operator and Context codes, and nested Attributes and Settings that are
 * tagged to be left out when empty.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Agent.DAL
{
	[JsonObject( MemberSerialization = MemberSerialization.OptIn )]
	public sealed class Filter
	{
		[JsonProperty( Ignore = IgnoreCondition.WhenEmpty, Name = "Attributes" )]
		public List<Attribute> Attributes { get; private set; } = new List<Attribute>();

		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "ID" )]
		public Guid ID { get; set; }

		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "Type" )]
		public string Type { get; set; }

		[JsonProperty( Ignore = IgnoreCondition.WhenNull, Name = "Value" )]
		public string Value { get; set; }

		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "Operator" )]
		public int Operator { get; set; }

		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "Context" )]
		public int Context { get; set; }

		[JsonProperty( Ignore = IgnoreCondition.WhenEmpty, Name = "Settings" )]
		public Dictionary<string,object> Settings { get; set; }
	}
}
