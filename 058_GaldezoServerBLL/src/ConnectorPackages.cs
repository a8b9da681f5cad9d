using System;
using System.Collections.Generic;
using Galdezo.DAL;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    public class ConnectorPackages : EntityCollection<Guid, Package>
    {
        #region Properties

        /// <summary>
        /// Authorization is taken from the parent connector
        /// </summary>
        protected internal override AuthorizationType Authorization
        {
            get
            {
                return AuthorizationType.Parent;
            }
        }

        /// <summary>
        /// The connector id for the linked objects
        /// </summary>
        private Guid connectorID;

        #endregion Properties

        #region Static methods

        /// <summary>
        /// Return new ConnectorPackages collection
        /// </summary>
        /// <param name="connectorID">The parent connector for this collection</param>
        /// <returns>The collection object</returns>
        internal static ConnectorPackages GetConnectorPackages(Guid connectorID)
        {
            return Registry<Guid, ConnectorPackages>.GetOrAdd(connectorID, (id) => new ConnectorPackages(id));
        }

        #endregion Static methods

        #region Entity

        /// <summary>
        /// Return the parent object
        /// </summary>
        public override IEntity Parent
        {
            // Return the reference to the parent object
            get { return Entities.Get<Connector>(EnvironmentContext.Current?.Elevated, this.connectorID); }
        }

        #endregion Entity

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        private ConnectorPackages(Guid connectorID)
        {
            // Store the connector ID
            this.connectorID = connectorID;
        }

        #endregion Constructor

        #region Get

        /// <summary>
        /// Return a specific object based on ID
        /// </summary>
        /// <param name="id">The ID of the object to find</param>
        /// <param name="behavior">The behavior used during the cache</param>
        /// <param name="access">The mode used during the cache</param>
        /// <returns>The object that we found</returns>
        public override Package Get(EnvironmentContext context, Guid id, Galdezo.Cache.CacheBehavior behavior, Galdezo.Cache.CacheAccess access)
        {
            // Get the parent zone
            Zone zone = this.Parent.Find<Zone>();

            // Check if found it
            if (zone == null)
                return null;

            // Loop all attributes, cached
            foreach (Galdezo.Server.DAL.EntityAttribute attribute in Galdezo.Server.DAL.EntityAttributes.Linked(this.connectorID, behavior, access))
            {
                // Check the linked object
                if (attribute.Link.HasValue && attribute.Link.Value.Equals(id))
                {
                    return zone.Packages.Get(id, Galdezo.Cache.CacheBehavior.Valid, Galdezo.Cache.CacheAccess.Read);
                }    
            }
            return null;
        }

        #endregion Get

        #region List

        /// <summary>
        /// Get all packages linked to the connector
        /// </summary>
        /// <param name="behavior">List to force access to the storage unit instead of relying on cached values</param>
        /// <returns>Return all packages linked to the connector</returns>
        public override IEnumerable<Package> List(EnvironmentContext context, Galdezo.Cache.CacheBehavior behavior = Galdezo.Cache.CacheBehavior.Default, Galdezo.Cache.CacheAccess access = Galdezo.Cache.CacheAccess.Read)
        {
            // Get the parent zone
            Zone zone = this.Parent.Find<Zone>();

            // Check if found it
            if (zone == null)
                return new Package[0];

            // Track
            HashSet<Guid> found = new HashSet<Guid>();

            // Loop all attributes, cached
            foreach (Galdezo.Server.DAL.EntityAttribute attribute in Galdezo.Server.DAL.EntityAttributes.Linked(this.connectorID, behavior, access))
            {
                // Check for a linked package
                if (attribute.ID.Equals(GaldezoAttributes.ConnectorLinkedPackage, StringComparison.OrdinalIgnoreCase))
                {
                    found.Add(attribute.Parent);
                }
            }

            // Return zone package
            return zone.Packages.List(context, found, behavior, access);
        }

        #endregion List
    }
}
