/*
 * Holds a named variable with a string ID and Value, a Sensitive flag, an optional Path and an
 * optional EntityRef Link. Workspace and PackageSnapshot both keep lists of it.
 */
using Galdezo.Json;

namespace Galdezo.Agent.DAL
{
	[JsonObject( MemberSerialization = MemberSerialization.OptIn )]
	public sealed class Variable
	{
		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "ID" )]
		public string ID { get; set; }

		[JsonProperty( Ignore = IgnoreCondition.WhenNull, Name = "Value" )]
		public string Value { get; set; }

		/// <summary>
		/// IfDefaultValue tags a false flag to be left out, so only true is marked for output.
		/// </summary>
		[JsonProperty( Ignore = IgnoreCondition.IfDefaultValue, Name = "Sensitive" )]
		public bool Sensitive { get; set; }

		[JsonProperty( Ignore = IgnoreCondition.WhenNull, Name = "Path" )]
		public string Path { get; set; }

		[JsonProperty( Ignore = IgnoreCondition.WhenNull, Name = "Link" )]
		public EntityRef Link { get; set; }
	}
}
