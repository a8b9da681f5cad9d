/*
 * Policy holds one policy record's fields as plain settable properties on a Guid-keyed DataObject.
 * The parameterless constructor starts a New object with an id from SequentialGuid.NewGuid(),
 * while the Guid constructor wraps an existing id in ReadOnly state.
 */
using System;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
	public class Policy : DataObject<Guid>
	{
		private Guid parent;
		private string name;
		private byte type;
		private bool builtin;
		private string description;
		private string filter;
		
		public Guid Parent
		{
			get { return parent; }
			set { parent = value; }
		}
		
		public string Name
		{
			get { return name; }
			set { name = value; }
		}
		
		public byte Type
		{
			get { return type; }
			set { type = value; }
		}
		
		public bool Builtin
		{
			get { return builtin; }
			set { builtin = value; }
		}
		
		public string Description
		{
			get { return description; }
			set { description = value; }
		}
		
		public string Filter
		{
			get { return filter; }
			set { filter = value; }
		}
		
		public Policy() : base(DataObjectState.New, SequentialGuid.NewGuid())
		{
		}
		
		public Policy(Guid id) : base(DataObjectState.ReadOnly, id)
		{
		}
	}
}
