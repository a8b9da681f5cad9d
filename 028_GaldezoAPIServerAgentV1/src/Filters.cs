/*
 * Two-level filter structure: Filters holds an operator and a list of FilterSet, and each
 * FilterSet holds its own id and a list of Filter. Both Action and ActionSet point at a Filters
 * instance.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class FilterSet
	{
		[JsonProperty(Name="id")]
		public Guid ID { get; set; }

		[JsonProperty(Name="filters", Ignore=IgnoreCondition.WhenEmpty)]
		public List<Filter> Filters { get; private set; } = new List<Filter>();
	}

	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class Filters
	{
		/// <summary>
		/// An operator of 0 is left out of the JSON.
		/// </summary>
		[JsonProperty(Name="operator", Ignore=IgnoreCondition.IfDefaultValue)]
		public int Operator { get; set; }

		[JsonProperty(Name="filterSets", Ignore=IgnoreCondition.WhenEmpty)]
		public List<FilterSet> Sets { get; private set; } = new List<FilterSet>();
	}
}
