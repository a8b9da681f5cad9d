/*
 * Data object keyed by a string id, holding an attribute's parent Guid, system flag, byte type,
 * optional link Guid, settings text and an overridable inherited flag.
 */
using System;
using Galdezo.DAL;

namespace Galdezo.Server.DAL {
	public class EntityAttribute : DataObject<string> {
		// EntityAttribute Members...
		private Guid parent;
		private bool system;
		private byte type;
		private Guid? link;
		private string settings;
		private bool inherited;

		// EntityAttribute Properties...
		public Guid Parent { get { return parent; } set { parent = value; } }
		public bool System { get { return system; } set { system = value; } }
		public byte Type { get { return type; } set { type = value; } }
		public Guid? Link { get { return link; } set { link = value; } }
		public string Settings { get { return settings; } set { settings = value; } }
		public virtual bool Inherited { get { return inherited; } set { inherited = value; } }

		// EntityAttribute Constructors...
		public EntityAttribute() : base(DataObjectState.New, null) { }
		/// <summary>
		/// Building from an id marks the object ReadOnly, while the parameterless constructor
		/// starts it New with a null id.
		/// </summary>
		public EntityAttribute(string id) : base(DataObjectState.ReadOnly, id) { }
	}
}
