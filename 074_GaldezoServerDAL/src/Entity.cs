/*
 * Data object keyed by a Guid that holds one byte type and is always constructed ReadOnly.
 */
using System;
using Galdezo.DAL;

namespace Galdezo.Server.DAL {
	public class Entity : DataObject<Guid> {
		// Entity Members...
		private byte type;

		// Entity Properties...
		public byte Type { get { return type; } set { type = value; } }

		// Entity Constructor...
		public Entity(Guid id) : base(DataObjectState.ReadOnly, id) { }
	}
}
