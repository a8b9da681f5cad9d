/*
 * Plain data holder for an item's ID, shortcut ID, publish byte and approval flag; each property
 * just reads or writes its backing field, unchecked.
 */
using System;

namespace Galdezo.Server.DAL {
	public class ItemInput {
		private Guid id;
		public Guid ID { get { return this.id; } set { this.id = value; } }

		private string shortcutID;
		public string ShortcutID { get { return this.shortcutID; } set { this.shortcutID = value; } }

		private byte publish;
		public byte Publish { get { return this.publish; } set { this.publish = value; } }

		private bool approval;
		public bool Approval { get { return this.approval; } set { this.approval = value; } }

	}
}
