/*
 * Wraps a RestClient for licenses linked under a parent path at "/license". Add and Remove use
 * action suffixes. Get and List use the plain path, with no "/get" or "/list".
 */
using System;
using System.Collections.Generic;

using Galdezo.Rest;

namespace Galdezo.API.Server.V3 {
	public class PackageLicenses {
		private readonly RestClient client;
		private readonly string path;

		internal PackageLicenses( RestClient client, string parentPath ) {
			this.client = client;
			this.path = parentPath + "/license";
		}

		public void Add( License license ) {
			client.Add( path + "/add", license );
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

		public void Remove( License license ) {
			client.Remove( path + "/remove", license );
		}
	}
}
