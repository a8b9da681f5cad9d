/*
 * Top level of the filter tree: a list of FilterSet groups plus an integer Operator code that is
 * tagged to be omitted when it equals its default.
 */
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Agent.DAL
{
	[JsonObject( MemberSerialization = MemberSerialization.OptIn )]
	public sealed class Filters
	{
		[JsonProperty( Ignore = IgnoreCondition.WhenEmpty, Name = "Sets" )]
		public List<FilterSet> Sets { get; private set; } = new List<FilterSet>();

		[JsonProperty( Ignore = IgnoreCondition.IfDefaultValue, Name = "Operator" )]
		public int Operator { get; set; }
	}
}
