/*
 * Manages which packages are attached to one license, storing each attachment as a DAL link row of
 * license ID and package ID. Add and Remove check authorization and then write or delete that
 * link. List reads the linked package IDs and resolves them through the package collection of the
 * Zone found from the license. Get for a single item is not supported.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Rest;


namespace Galdezo.Server.BLL
{
    public class LicensePackages : EntityCollection<Guid, Package>
    {
        private Guid _parentId;

        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;


        internal static LicensePackages Instance(Guid id)
        {
            return Singleton<Guid, LicensePackages>.Instance(id, _id => new LicensePackages(_id));
        }


        public override IEntity Parent => Entities.Get<License>(EnvironmentContext.Current?.Elevated, _parentId);


        private LicensePackages(Guid id)
        {
            _parentId = id;
        }


        public override void Add(EnvironmentContext context, Package entity)
        {
            if (!Authorized(context, Properties.Resources.AddEntity))
                throw new RestAccessDeniedException();

            try
            {
                Galdezo.Server.DAL.LicensePackages.Add(new Galdezo.Server.DAL.LicensePackage() { Parent = _parentId, Package = entity.ID });
            }
            catch (DalException dalex)
            {
                // A DAL duplicate error becomes a REST duplicate-resource error; other DAL
                // failures propagate unchanged.
                if (dalex is DalDuplicateException)
                    throw new RestDuplicateResourceException(Properties.Resources.CantClashWithExistingIDOrName);

                throw;
            }
        }


        public override IEnumerable<Package> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            // The context, behavior and access are passed on to the Zone's Packages.List; the ID
            // lookup itself uses behavior alone.
            return Parent.Find<Zone>().Packages.List(context, global::System.Linq.Enumerable.Select(Galdezo.Server.DAL.LicensePackages.ListPackages(_parentId, behavior), x => x.ID), behavior, access);
        }


        public override void Remove(EnvironmentContext context, Package entity)
        {
            if (!Authorized(context, Properties.Resources.RemoveEntity))
                throw new RestAccessDeniedException();

            // Only the ID pair goes to the DAL; the package object is not reloaded.
            Galdezo.Server.DAL.LicensePackages.Remove(new Galdezo.Server.DAL.LicensePackage() { Parent = _parentId, Package = entity.ID });
        }


        public override Package Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            throw new NotSupportedException();
        }
    }
}
