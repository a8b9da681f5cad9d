/*
 * Wraps a RestClient for the packages linked under a parent path. It links and unlinks existing
 * packages through "/add" and "/remove" routes instead of creating or deleting them. Each URL
 * grows from the fixed path set in the constructor; for example, a parent "L" gives
 * "L/package/add" and "L/package/{id}/get".
 */
using System;
using System.Collections.Generic;

using Galdezo.Rest;

namespace Galdezo.API.Server.V3 {
	public class LicensePackages {
		private readonly RestClient client;
		private readonly string path;

		internal LicensePackages( RestClient client, string parentPath ) {
			this.client = client;
			this.path = parentPath + "/package";
		}

		public void Add( Package package ) {
			client.Add( path + "/add", package );
		}

		public Package Get( Guid id ) {
			return client.Get<Package>( path + "/" + id.ToString() + "/get" );
		}

		public IEnumerable<Package> List() {
			return client.List<Package>( path + "/list" );
		}

		public IEnumerable<Package> List( IDictionary<string, object> parameters ) {
			return client.List<Package>( client.ConstructPath( path + "/list", parameters ) );
		}

		public void Remove( Package package ) {
			client.Remove( path + "/remove", package );
		}
	}
}
