/*
 * Groups Filter objects under a Guid ID. The Filters list is created per instance and can be
 * filled, but not replaced, from outside.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Agent.DAL
{
	[JsonObject( MemberSerialization = MemberSerialization.OptIn )]
	public sealed class FilterSet
	{
		[JsonProperty( Ignore = IgnoreCondition.WhenEmpty, Name = "Filters" )]
		public List<Filter> Filters { get; private set; } = new List<Filter>();

		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "ID" )]
		public Guid ID { get; set; }
	}
}
