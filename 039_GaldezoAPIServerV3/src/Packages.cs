/*
 * Wraps a RestClient for the top-level package collection at parentPath + "/package". Create posts
 * to "/new", List uses "/list", Get adds "/{id}/get" and Patch adds "/{id}/set". Delete alone uses
 * the bare "/{id}" path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Galdezo.Rest;

namespace Galdezo.API.Server.V3 {
	public class Packages {
		private readonly RestClient client;
		private readonly string path;

		internal Packages( RestClient client, string parentPath ) {
			this.client = client;
			this.path = parentPath + "/package";
		}

		public Package Create( Package data ) {
			return client.Create( path + "/new", data );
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

		public Package Patch( Package data, HashSet<string> changes ) {
			// Takes the target from data.ID, so data must already hold the package's Guid.
			return Patch( data.ID, data, changes );
		}

		public Package Patch( Guid id, Package data, HashSet<string> changes ) {
			return client.Patch<Package>( path + "/" + id.ToString() + "/set", data, changes.ToArray() );
		}

		public void Delete( Guid id ) {
			client.Delete( path + "/" + id.ToString() );
		}
	}
}
