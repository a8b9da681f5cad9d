/*
 * Wraps a RestClient for create, read, list, patch and delete on mail servers at parentPath +
 * "/mailserver". Collection calls use that path. Item calls append "/" + the Guid in its default
 * hyphenated form, with no action suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Galdezo.Rest;

namespace Galdezo.API.Server.V3 {
	public class MailServers {
		private readonly RestClient client;
		private readonly string path;

		internal MailServers( RestClient client, string parentPath ) {
			this.client = client;
			this.path = parentPath + "/mailserver";
		}

		public MailServer Create( MailServer data ) {
			return client.Create( path, data );
		}

		public MailServer Get( Guid id ) {
			return client.Get<MailServer>( path + "/" + id.ToString() );
		}

		public IEnumerable<MailServer> List() {
			return client.List<MailServer>( path );
		}

		public IEnumerable<MailServer> List( IDictionary<string, object> parameters ) {
			return client.List<MailServer>( client.ConstructPath( path, parameters ) );
		}

		public MailServer Patch( MailServer data, HashSet<string> changes ) {
			// Targets data.ID, so a MailServer built with the parameterless constructor has no
			// useful ID here.
			return Patch( data.ID, data, changes );
		}

		public MailServer Patch( Guid id, MailServer data, HashSet<string> changes ) {
			// The change names in the set are handed over as an array along with data.
			return client.Patch<MailServer>( path + "/" + id.ToString(), data, changes.ToArray() );
		}

		public void Delete( Guid id ) {
			client.Delete( path + "/" + id.ToString() );
		}
	}
}
