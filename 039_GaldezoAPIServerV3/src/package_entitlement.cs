/*
 * Data shapes for package entitlements. PackageEntitlementIcons and PackageEntitlementEvent are
 * nested values inside a PackageEntitlement, which is a string-keyed entity that links an Identity
 * to a package with a publish mode and a stage. The entity's Patch and Delete work on its own path
 * through the inherited client.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Galdezo.API.Server.V3 {
	[RestResource]
	public class PackageEntitlementIcons {
		[RestProperty]
		public bool Desktop { get; set; }

		[RestProperty]
		public bool Taskbar { get; set; }

		[RestProperty]
		public bool StartMenu { get; set; }

		[RestProperty]
		public bool MacDesktop { get; set; }

		/// <summary>
		/// Defaults to true and has a protected setter, so callers cannot clear it.
		/// </summary>
		[RestProperty]
		public bool Workspace { get; protected set; } = true;
	}

	[RestResource]
	public class PackageEntitlementEvent {
		[RestProperty]
		public PackageEvent Type { get; set; }

		[RestProperty]
		public ActionSetType ActionSet { get; set; }

		[RestProperty]
		public string Collection { get; set; }
	}

	[RestResource( Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.PackageEntitlement" )]
	public class PackageEntitlement : Entity<string> {
		[RestProperty]
		public PackageEntitlementPublish Publish { get; set; }

		[RestProperty]
		public PackageEntitlementStage Stage { get; set; }

		[RestProperty]
		public bool Approver { get; set; }

		/// <summary>
		/// The full Identity object is nested here rather than just its ID.
		/// </summary>
		[RestProperty]
		public Identity Identity { get; set; }

		[RestProperty]
		public bool Managed { get; protected set; }

		/// <summary>
		/// Starts as a non-null icons object with all four editable flags false.
		/// </summary>
		[RestProperty]
		public PackageEntitlementIcons Icons { get; set; } = new PackageEntitlementIcons();

		/// <summary>
		/// Starts as an empty array, not null, so callers can read Length or loop over it without a
		/// null check.
		/// </summary>
		[RestProperty]
		public PackageEntitlementEvent[] Events { get; set; } = new PackageEntitlementEvent[ 0 ];

		public PackageEntitlement() { }
		public PackageEntitlement( string id ) : base( id ) { }

		public PackageEntitlement Patch( HashSet<string> changes ) {
			return Patch( this, changes );
		}

		public PackageEntitlement Patch( PackageEntitlement data, HashSet<string> changes ) {
			// Sends data to this entitlement's path + "/set", whatever data.ID holds.
			// Patch(changes) passes this object itself.
			return client.Patch<PackageEntitlement>( path + "/set", data, changes.ToArray() );
		}

		public void Delete() {
			client.Delete( path );
		}
	}
}
