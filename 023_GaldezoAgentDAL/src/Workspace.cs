/*
 * Defines the Workspace record, a Guid-keyed DataObject. It bundles variables, contexts,
 * credentials, settings, items, tags, categories, teams and triggers with a Parent Guid, an
 * Identity in User, a user name and an update time. Every list is created with the object and has
 * a private setter, so code fills the lists in place rather than swapping them. WorkspaceCategory
 * adds nothing to WorkspaceLabel and gives the Categories list its own type.
 */
using System;
using System.Collections.Generic;
using Galdezo.Agent.DAL;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json;

namespace Galdezo.Agent.DAL
{
	/// <summary>
	/// Workspace
	/// </summary>
	[JsonObject( MemberSerialization = MemberSerialization.OptOut )]
	public sealed class Workspace : DataObject<Guid>
	{
		/// <summary>
		/// Initial capacities of 16, 32 or 64 only size each list's backing array, and the lists
		/// still grow past them.
		/// </summary>
		[JsonProperty( Ignore = IgnoreCondition.WhenEmpty, Name = "Variables" )]
		public List<Variable> Variables { get; private set; } = new List<Variable>( 16 );

		[JsonProperty( Ignore = IgnoreCondition.WhenEmpty, Name = "Contexts" )]
		public List<Context> Contexts { get; private set; } = new List<Context>( 16 );

		[JsonProperty( Ignore = IgnoreCondition.WhenEmpty, Name = "Credentials" )]
		public List<Credential> Credentials { get; private set; } = new List<Credential>( 16 );

		[JsonProperty( Ignore = IgnoreCondition.WhenEmpty, Name = "Settings" )]
		public List<Setting> Settings { get; private set; } = new List<Setting>( 64 );

		[JsonProperty( Ignore = IgnoreCondition.WhenEmpty, Name = "Items" )]
		public List<WorkspaceItem> Items { get; private set; } = new List<WorkspaceItem>( 64 );

		[JsonProperty( Ignore = IgnoreCondition.WhenEmpty, Name = "Tags" )]
		public List<WorkspaceTag> Tags { get; private set; } = new List<WorkspaceTag>( 32 );

		[JsonProperty( Ignore = IgnoreCondition.WhenEmpty, Name = "Categories" )]
		public List<WorkspaceCategory> Categories { get; private set; } = new List<WorkspaceCategory>( 32 );

		[JsonProperty( Ignore = IgnoreCondition.WhenEmpty, Name = "Teams" )]
		public List<WorkspaceTeam> Teams { get; private set; } = new List<WorkspaceTeam>( 16 );

		[JsonProperty( Ignore = IgnoreCondition.WhenEmpty, Name = "Triggers" )]
		public List<Trigger> Triggers { get; private set; } = new List<Trigger>( 16 );

		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "Parent" )]
		public Guid Parent { get; set; }

		/// <summary>
		/// User is tagged to be dropped when null, while UserName uses the Default condition.
		/// </summary>
		[JsonProperty( Ignore = IgnoreCondition.WhenNull, Name = "User" )]
		public Identity User { get; set; }

		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "UserName" )]
		public string UserName { get; set; }

		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "UpdatedAt" )]
		public DateTime UpdatedAt { get; set; }

		/// <summary>
		/// A new workspace gets a fresh sequential Guid and the New state. The Guid overload starts
		/// ReadOnly with the given id.
		/// </summary>
		public Workspace() : base( DataObjectState.New, SequentialGuid.NewGuid() ) { }
		public Workspace( Guid id ) : base( DataObjectState.ReadOnly, id ) { }
	}

	/// <summary>
	/// Uses OptOut like Workspace and declares no members of its own.
	/// </summary>
	[JsonObject( MemberSerialization = MemberSerialization.OptOut )]
	public sealed class WorkspaceCategory : WorkspaceLabel { }
}
