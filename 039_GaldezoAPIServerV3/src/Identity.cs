/*
 * A read-only identity entity keyed by a string ID, whose constructors are protected so it cannot
 * be created directly from outside. Its only request returns the packages in effect for the
 * identity.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Web;

namespace Galdezo.API.Server.V3 {
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Identity")]
	public class Identity : Entity<string> {
		[RestProperty]
		public string Name { get; protected set; }

		[RestProperty]
		public IdentityType Type { get; protected set; }

		[RestProperty]
		public string DisplayName { get; protected set; }

		/// <summary>
		/// Builds a new Events wrapper on each access, sharing this entity's client and path.
		/// </summary>
		public Events Events { get { return new Events( client, path, EventKind.Events ); } }

		protected Identity() { }
		protected Identity( string id ) : base( id ) { }

		public IEnumerable<Package> GetEffectivePackages( Dictionary<string, object> parameters ) {
			// Reads EffectivePackage records from path + "/package" and yields only each record's
			// Package, dropping its Stage, Inherited and Managed values. The request runs on first
			// enumeration, not when the method is called.
			foreach ( var package in client.Get<List<EffectivePackage>>( client.ConstructPath( path + "/package", parameters ) ) )
				yield return package.Package;
		}
	}
}
