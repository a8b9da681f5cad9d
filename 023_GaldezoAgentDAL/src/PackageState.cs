/*
 * Models per-user state for a package. PackageState is a Guid-keyed DataObject that PackageStates
 * stores and finds by Parent, ID and UserName. It holds an array of PackageStateActionSet records,
 * each with a status code, version, optional action Guid and update time.
 */
using System;
using Galdezo.Json;
using Galdezo.DAL;
using Galdezo.Cache;
using Galdezo.Json.Db;

namespace Galdezo.Agent.DAL
{
	public sealed class PackageStateActionSet
	{
		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "FromDatabase" )]
		public bool FromDatabase { get; set; } = true;

		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "Status" )]
		public int Status { get; set; }

		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "Version" )]
		public int Version { get; set; }

		[JsonProperty( Ignore = IgnoreCondition.WhenNull, Name = "Action" )]
		public Guid? Action { get; set; }

		[JsonProperty( Ignore = IgnoreCondition.Default, Name = "UpdatedAt" )]
		public DateTime UpdatedAt { get; set; }
	}

	public sealed class PackageState : DataObject<Guid>
	{
		private Guid _parent;
		private string _userName;
		private PackageStateActionSet[] _actionSets;

		public Guid Parent { get => this._parent; set => this._parent = value; }

		[JsonProperty( Ignore = IgnoreCondition.WhenNull, Name = "UserName" )]
		public string UserName { get => this._userName; set => this._userName = value; }

		[JsonProperty( Ignore = IgnoreCondition.WhenEmpty, Name = "ActionSets" )]
		public PackageStateActionSet[] ActionSets { get => this._actionSets; set => this._actionSets = value; }

		/// <summary>
		/// New instances get a fresh sequential Guid in the New state. PackageStates.AddOrUpdate
		/// commits them after the upsert.
		/// </summary>
		public PackageState() : base( DataObjectState.New, SequentialGuid.NewGuid() ) { }
		public PackageState( Guid id ) : base( DataObjectState.ReadOnly, id ) { }
	}
}
