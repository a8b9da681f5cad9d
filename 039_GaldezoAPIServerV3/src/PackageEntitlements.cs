/*
 * Wraps a RestClient for a package's entitlements at parentPath + "/entitlements". Create posts to
 * "/new", and Get and List use "/get" and "/list" suffixes. Patch and Delete address the bare item
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Galdezo.Rest;

namespace Galdezo.API.Server.V3 {
	public class PackageEntitlements {
		private readonly RestClient client;
		private readonly string path;

		internal PackageEntitlements( RestClient client, string parentPath ) {
			this.client = client;
			this.path = parentPath + "/entitlements";
		}

		public PackageEntitlement Create( PackageEntitlement data ) {
			return client.Create( path + "/new", data );
		}

		public PackageEntitlement Get( string id ) {
			// IDs are strings, so they are escaped to stay one path segment; "a/b" becomes "a%2Fb"
			// and cannot add a segment.
			return client.Get<PackageEntitlement>( path + "/" + Uri.EscapeDataString( id ) + "/get" );
		}

		public IEnumerable<PackageEntitlement> List() {
			return client.List<PackageEntitlement>( path + "/list" );
		}

		public IEnumerable<PackageEntitlement> List( IDictionary<string, object> parameters ) {
			return client.List<PackageEntitlement>( client.ConstructPath( path + "/list", parameters ) );
		}

		public PackageEntitlement Patch( PackageEntitlement data, HashSet<string> changes ) {
			// Targets data.ID, so data must already hold the entitlement's string ID.
			return Patch( data.ID, data, changes );
		}

		public PackageEntitlement Patch( string id, PackageEntitlement data, HashSet<string> changes ) {
			// No "/set" suffix here, unlike the entity's own Patch, which appends "/set" to its
			// path.
			return client.Patch<PackageEntitlement>( path + "/" + Uri.EscapeDataString( id ), data, changes.ToArray() );
		}

		public void Delete( string id ) {
			client.Delete( path + "/" + Uri.EscapeDataString( id ) );
		}
	}
}
