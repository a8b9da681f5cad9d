using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Server.DAL;

using System;
using System.Collections.Generic;

namespace Galdezo.Server.BLL {
	/// <summary>
	///   Pull version of <see cref="PackageCollection"/>.
	/// </summary>
	public class ConnectorPullPackages : EntityCollection<Guid, Package> {
		#region Data Members
		/// <summary>
		///   Type of authorization to verify the request.
		/// </summary>
		protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

		/// <summary>
		///   Id of the <see cref="Connector"/> whose <see cref="Package"/>'s are being collected.
		/// </summary>
		private Guid mConnectorId;
		#endregion

		#region Static Methods
		/// <summary>
		///   Checks the object cache for object before reading from the data store into the object cache.
		/// </summary>
		/// <param name="id">Guid value of the <see cref="Connector"/> whose <see cref="Package"/>'s are being collected.</param>
		/// <returns><see cref="ConnectorPullPackages"/> for the specified <see cref="Connector"/>.</returns>
		internal static ConnectorPullPackages Instance(Guid id) => Singleton<Guid, ConnectorPullPackages>.Instance(id, (parameter) => new ConnectorPullPackages(parameter));
		#endregion

		#region Constructors
		/// <summary>
		///   Native cosntructor for <see cref="ConnectorPullPackages"/>.
		/// </summary>
		/// <param name="id">Guid value of the <see cref="Connector"/> whose <see cref="Package"/>'s are being collected.</param>
		private ConnectorPullPackages(Guid id) => mConnectorId = id;
		#endregion

		#region Methods
		/// <summary>
		///   The <see cref="Connector"/> as the <see cref="EntityObject.Parent"/>.
		/// </summary>
		/// <returns>Instance of <see cref="Connector"/>.</returns>
		public override IEntity Parent => Entities.Get<Connector>(EnvironmentContext.Current?.Elevated, mConnectorId, CacheBehavior.Default, CacheAccess.Read);

		/// <summary>
		///   Performs the operation to read the native instance of an entity from the data store.
		/// </summary>
		/// <param name="context">Execution context that is being used.</param>
		/// <param name="id">Id of the entity being retrieved.</param>
		/// <param name="behavior">Cache behavior that is used during the operation.</param>
		/// <param name="access">Access to entity being retrieved.</param>
		/// <returns>Instance of <see cref="Package"/> if found; otherwise null.</returns>
		public override Package Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access) {
			var zone = Parent.Find<Zone>();
			if(zone == null) return null;
			foreach(var attribute in Galdezo.Server.DAL.EntityAttributes.Linked(mConnectorId, behavior, access))
				if(attribute.Parent.Equals(id))
					return zone.Packages.Get(id, CacheBehavior.Default, CacheAccess.Default);
			return default;
		}

		/// <summary>
		///   Performs the operation to read all native instances of an entities from the data store.
		/// </summary>
		/// <param name="context">Execution context that is being used.</param>
		/// <param name="behavior">Cache behavior that is used during the operation.</param>
		/// <param name="access">Access to entities being retrieved.</param>
		/// <returns>Instances of <see cref="Package"/> if found; otherwise an empty collection.</returns>
		public override IEnumerable<Package> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default) {
			var zone = Parent.Find<Zone>();
			if(zone == null) return new Package[0];
			HashSet<Guid> ids = new HashSet<Guid>();
			foreach(var attribute in Galdezo.Server.DAL.EntityAttributes.Linked(mConnectorId, behavior, access))
				if(attribute.ID.Equals(AttributeCategory.PackageAttributes, StringComparison.OrdinalIgnoreCase))
					ids.Add(attribute.Parent);
			return zone.Packages.List(context, ids, behavior, access);
		}
		#endregion
	}
}
