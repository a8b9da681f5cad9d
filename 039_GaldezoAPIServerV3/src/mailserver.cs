/*
 * A mail server entity keyed by a Guid, with editable connection and sender settings. Patch and
 * Delete act on the entity's own path through its inherited client, and auditing events are read
 * through a wrapper at that same path.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Galdezo.API.Server.V3 {
	[RestResource( Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.MailServer" )]
	public class MailServer : Entity<Guid> {
		[RestProperty]
		public string Name { get; set; }

		[RestProperty]
		public bool Enabled { get; set; }

		[RestProperty]
		public int Priority { get; set; }

		[RestProperty]
		public bool Secure { get; set; }

		[RestProperty]
		public string Description { get; set; }

		[RestProperty]
		public string Server { get; set; }

		[RestProperty]
		public int Port { get; set; }

		[RestProperty]
		public string Username { get; set; }

		[RestProperty]
		public string Password { get; set; }

		[RestProperty]
		public string From { get; set; }

		/// <summary>
		/// A new Events wrapper is built on each access, using the Auditing kind.
		/// </summary>
		public Events AuditingEvents { get { return new Events( client, path, EventKind.Auditing ); } }

		public MailServer() { }
		public MailServer( Guid id ) : base( id ) { }

		public MailServer Patch( HashSet<string> changes ) {
			// Sends this object's current values for the named properties.
			return Patch( this, changes );
		}

		public MailServer Patch( MailServer data, HashSet<string> changes ) {
			// The request goes to this instance's path, not to data.ID, so passing another
			// server's data still patches this one.
			return client.Patch<MailServer>( path, data, changes.ToArray() );
		}

		public void Delete() {
			client.Delete( path );
		}
	}
}
