/*
 * A package shortcut entity keyed by a string ID. Its Patch and Delete act on the entity's own
 * path through the client it inherits.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Galdezo.API.Server.V3 {
	[RestResource( Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.PackageShortcut" )]
	public class PackageShortcut : Entity<string> {
		/// <summary>
		/// Redeclared with new so the ID gets a public setter and Read and Create access. A caller
		/// can then choose the ID when creating a shortcut.
		/// </summary>
		[RestProperty( Access = RestPropertyAccessFlags.Read | RestPropertyAccessFlags.Create )]
		public new string ID { get { return base.ID; } set { base.ID = value; } }

		[RestProperty]
		public string Name { get; set; }

		[RestProperty]
		public bool Enabled { get; set; }

		[RestProperty]
		public string Description { get; set; }

		/// <summary>
		/// Collection and Managed have protected setters, so callers only read them.
		/// </summary>
		[RestProperty]
		public string Collection { get; protected set; }

		[RestProperty]
		public bool Managed { get; protected set; }

		[RestProperty]
		public Content Icon { get; set; }

		public PackageShortcut() { }
		public PackageShortcut( string id ) : base( id ) { }

		public PackageShortcut Patch( HashSet<string> changes ) {
			return Patch( this, changes );
		}

		public PackageShortcut Patch( PackageShortcut data, HashSet<string> changes ) {
			// Sends data to this shortcut's path + "/set", whatever ID data holds. Patch(changes)
			// passes this object as data.
			return client.Patch<PackageShortcut>( path + "/set", data, changes.ToArray() );
		}

		public void Delete() {
			client.Delete( path );
		}
	}
}
