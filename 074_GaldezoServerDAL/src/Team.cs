/*
 * Represents one team record as a data object keyed by a Guid, holding a parent Guid, an optional
 * icon Guid, a name and a description. The parameterless constructor creates a New record with a
 * fresh sequential Guid, while the Guid constructor wraps a given id in ReadOnly state.
 */
using System;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
	public class Team : DataObject<Guid>
	{
		private global::System.Guid parent;

		/// <summary>
		/// Nullable, so a team can carry no icon id at all.
		/// </summary>
		private Nullable<global::System.Guid> icon;

		private string name;

		private string description;

		public global::System.Guid Parent
		{
			get
			{
				return this.parent;
			}
			set
			{
				this.parent = value;
			}
		}

		public Nullable<global::System.Guid> Icon
		{
			get
			{
				return this.icon;
			}
			set
			{
				this.icon = value;
			}
		}

		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}

		public string Description
		{
			get
			{
				return this.description;
			}
			set
			{
				this.description = value;
			}
		}

		public Team()
			: base(DataObjectState.New, SequentialGuid.NewGuid())
		{
		}

		public Team(global::System.Guid id)
			: base(DataObjectState.ReadOnly, id)
		{
		}
	}
}
