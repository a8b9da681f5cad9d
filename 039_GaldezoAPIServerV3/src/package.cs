/*
 * Data shapes for packages. EffectivePackage is a complex record pairing a Package with its stage
 * and its inherited and managed flags. Package is a Guid-keyed entity with editable metadata, and
 * each sub-resource property builds a fresh wrapper rooted at the package's own path. For example,
 * Entitlements works under path + "/entitlements" and Licenses under path + "/license". Patch
 * posts to path + "/set", while Delete targets the bare path.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Galdezo.API.Server.V3 {
	/// <summary>
	/// Every setter is private, so only this class can assign these values; callers read them.
	/// </summary>
	[RestResource( Type = RestResourceType.Complex, Name = "Galdezo.Server.BLL.EffectivePackage" )]
	public class EffectivePackage {
		[RestProperty]
		public Package Package { get; private set; }

		[RestProperty]
		public PackageEntitlementStage Stage { get; private set; }

		[RestProperty]
		public bool Inherited { get; private set; }

		[RestProperty]
		public bool Managed { get; private set; }
	}

	[RestResource( Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Package" )]
	public class Package : Entity<Guid> {

		[RestProperty]
		public string Name { get; set; }

		[RestProperty]
		public string Type { get; set; }

		[RestProperty]
		public bool Enabled { get; set; }

		[RestProperty]
		public string DisplayName { get; set; }

		[RestProperty]
		public string Excerpt { get; set; }

		[RestProperty]
		public string Description { get; set; }

		[RestProperty]
		public string Notes { get; set; }

		[RestProperty]
		public string Website { get; set; }

		/// <summary>
		/// CreatedAt is read-only for callers because of its protected setter.
		/// </summary>
		[RestProperty]
		public DateTime CreatedAt { get; protected set; }

		/// <summary>
		/// A new Package starts with priority 1000 unless the caller sets another value.
		/// </summary>
		[RestProperty]
		public int Priority { get; set; } = 1000;

		[RestProperty]
		public bool Web { get; set; }

		[RestProperty]
		public bool Offline { get; set; }

		[RestProperty]
		public bool Featured { get; set; }

		/// <summary>
		/// Defaults to true, so a newly built package is auto-launchable unless it is turned off.
		/// </summary>
		[RestProperty]
		public bool AutoLaunchable { get; set; } = true;

		[RestProperty]
		public Content Icon { get; set; }

		/// <summary>
		/// Each accessor call returns a new wrapper that shares this entity's client and path; the
		/// wrappers hold no state of their own.
		/// </summary>
		public EntityAttributes Attributes { get { return new EntityAttributes( client, path ); } }
		public PackageSnapshots Snapshots { get { return new PackageSnapshots( client, path ); } }
		public PackageEntitlements Entitlements { get { return new PackageEntitlements( client, path ); } }
		public EntityTags Tags { get { return new EntityTags( client, path ); } }
		public PackageCategories Categories { get { return new PackageCategories( client, path ); } }
		public PackageLicenses Licenses { get { return new PackageLicenses( client, path ); } }

		public Events AuditingEvents { get { return new Events( client, path, EventKind.Auditing ); } }
		public Events Events { get { return new Events( client, path, EventKind.Events ); } }

		public Package() { }
		public Package( Guid id ) : base( id ) { }

		public Package Patch( HashSet<string> changes ) {
			return Patch( this, changes );
		}

		public Package Patch( Package data, HashSet<string> changes ) {
			// Posts to this package's path + "/set", whatever data.ID holds.
			return client.Patch<Package>( path + "/set", data, changes.ToArray() );
		}

		public void Delete() {
			client.Delete( path );
		}
	}
}
