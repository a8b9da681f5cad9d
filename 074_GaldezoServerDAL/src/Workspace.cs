/*
 * Workspace data object keyed by a Guid, holding a parent ID, identity string and last-access
 * time.
 */
using System;
using System.Data.SqlClient;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL {
	public class Workspace : DataObject<Guid> {

		private Guid parent;
		public Guid Parent { get { return this.parent; } set { this.parent = value; } }

		private string identity;
		public string Identity { get { return this.identity; } set { this.identity = value; } }

		private DateTime lastAccessed;
		public DateTime LastAccessed { get { return this.lastAccessed; } set { this.lastAccessed = value; } }

		/// <summary>
		/// Starts in New state under a freshly generated sequential Guid.
		/// </summary>
		public Workspace () : base (DataObjectState.New, SequentialGuid.NewGuid ()) {
		}

		/// <summary>
		/// Wraps an existing key in ReadOnly state.
		/// </summary>
		public Workspace (Guid id) : base (DataObjectState.ReadOnly, id) {
		}
	}
}
