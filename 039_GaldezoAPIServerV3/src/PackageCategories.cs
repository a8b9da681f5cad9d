/*
 * Wraps a RestClient for the category tags attached under a parent path at "/categories". It adds
 * and removes existing Tag objects through action-suffixed routes. Get builds path/{id}/get and
 * both List overloads use path/list.
 */
using System;
using System.Collections.Generic;

using Galdezo.Rest;

namespace Galdezo.API.Server.V3 {
	public class PackageCategories {
		private readonly RestClient client;
		private readonly string path;

		internal PackageCategories( RestClient client, string parentPath ) {
			this.client = client;
			this.path = parentPath + "/categories";
		}

		public void Add( Tag tag ) {
			client.Add( path + "/add", tag );
		}

		public Tag Get( Guid id ) {
			return client.Get<Tag>( path + "/" + id.ToString() + "/get" );
		}

		public IEnumerable<Tag> List() {
			return client.List<Tag>( path + "/list" );
		}

		public IEnumerable<Tag> List( IDictionary<string, object> parameters ) {
			return client.List<Tag>( client.ConstructPath( path + "/list", parameters ) );
		}

		public void Remove( Tag tag ) {
			client.Remove( path + "/remove", tag );
		}
	}
}
