/*
 * Wraps a RestClient for create, read, list, patch and delete on licenses at parentPath +
 * "/license". Create and List use that collection path. Get, Patch and Delete address one item as
 * path + "/" + the Guid's default hyphenated string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Galdezo.Rest;

namespace Galdezo.API.Server.V3 {
	public class Licenses {
		private readonly RestClient client;
		private readonly string path;

		internal Licenses( RestClient client, string parentPath ) {
			this.client = client;
			this.path = parentPath + "/license";
		}

		public License Create( License data ) {
			return client.Create( path, data );
		}

		public License Get( Guid id ) {
			return client.Get<License>( path + "/" + id.ToString() );
		}

		public IEnumerable<License> List() {
			return client.List<License>( path );
		}

		public IEnumerable<License> List( IDictionary<string, object> parameters ) {
			return client.List<License>( client.ConstructPath( path, parameters ) );
		}

		public License Patch( License data, HashSet<string> changes ) {
			// Targets data.ID, so data must carry the ID of an existing license.
			return Patch( data.ID, data, changes );
		}

		public License Patch( Guid id, License data, HashSet<string> changes ) {
			// The change names are passed to client.Patch as an array; an empty set still sends a
			// request.
			return client.Patch<License>( path + "/" + id.ToString(), data, changes.ToArray() );
		}

		public void Delete( Guid id ) {
			client.Delete( path + "/" + id.ToString() );
		}
	}
}
