/*
 * Captures one version of a package: its attributes, variables and action sets, a Guid ID, an
 * integer Version and Type, and creation and optional modification times. It also holds an ETag
 * and an optional Filters tree, and Package keeps these in its Snapshots list. The three lists are
 * created per instance with private setters, so they are filled in place.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Agent.DAL
{
	[JsonObject( MemberSerialization = MemberSerialization.OptIn )]
	public sealed class PackageSnapshot
	{
		[JsonProperty( Ignore = IgnoreCondition.WhenEmpty, Name = "Attributes" )]
		public List<Attribute> Attributes { get; private set; } = new List<Attribute>();

		[JsonProperty( Ignore = IgnoreCondition.WhenEmpty, Name = "Variables" )]
		public List<Variable> Variables { get; private set; } = new List<Variable>();

		[JsonProperty( Ignore = IgnoreCondition.WhenEmpty, Name = "ActionSets" )]
		public List<ActionSet> ActionSets { get; private set; } = new List<ActionSet>();

		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "ID" )]
		public Guid ID { get; set; }

		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "Version" )]
		public int Version { get; set; }

		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "Type" )]
		public int Type { get; set; }

		[JsonProperty( Ignore = IgnoreCondition.WhenNull, Name = "Name" )]
		public string Name { get; set; }

		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "CreatedAt" )]
		public DateTime CreatedAt { get; set; }

		/// <summary>
		/// ModifiedAt is nullable, so a never-changed snapshot can hold no value here and is tagged
		/// to be dropped, while CreatedAt is a plain DateTime.
		/// </summary>
		[JsonProperty( Ignore = IgnoreCondition.WhenNull, Name = "ModifiedAt" )]
		public DateTime? ModifiedAt { get; set; }

		[JsonProperty( Ignore = IgnoreCondition.WhenNull, Name = "ETag" )]
		public string ETag { get; set; }

		[JsonProperty( Ignore = IgnoreCondition.WhenNull, Name = "Filters" )]
		public Filters Filters { get; set; }
	}
}
