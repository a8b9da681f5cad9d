/*
 * Lists, fetches and adds media for a catalog item, and only works when that item is a
 * CatalogItemPackage. Records are loaded from the package's media set under the elevated context.
 * Each record is wrapped in a CatalogMedia, and access is then checked against the caller's
 * context. Adding attaches a new media object to the parent and commits it.
 */
using System;
using Galdezo.Cache;
using Galdezo.Rest;
using System.Collections.Generic;

namespace Galdezo.Server.BLL
{
    public class CatalogMediaCollection : EntitySet<Guid, CatalogMedia>, IRestReadOnlyEntityCollection
    {
        private readonly CatalogItem parent;
        private readonly Package package;

        internal Package Package
        {
            get { return package; }
        }

        protected override IEntity Parent
        {
            get { return parent; }
        }

        protected internal override AuthorizationType Authorization
        {
            get { return AuthorizationType.Self; }
        }

        internal CatalogMediaCollection(CatalogItem parent)
        {
            this.parent = parent;
        }

        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            // Media reads are refused outright for catalog items that are not packages.
            if (action.Equals("media:read") && !(parent is CatalogItemPackage))
                return false;

            return base.IsAuthorized(environment, action);
        }

        public override void Add(EnvironmentContext context, CatalogMedia entity)
        {
            if (!(parent is CatalogItemPackage))
                throw new RestAccessDeniedException();

            // Only unattached media can be added; a media object that already has a Definition is
            // rejected.
            if (entity.Definition != null)
                throw new ArgumentException("The entity has already been added to a package.", "entity");

            entity.Definition = parent;

            entity.Commit(context);
        }

        public override CatalogMedia Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            var definition = parent as CatalogItemPackage;
            if (definition == null)
                return null;

            // Loaded with elevated rights; the caller's permission is enforced on the wrapper just
            // below.
            var e = definition.Data.Media.Get(context.Elevated, id, behavior, access);
            if (e == null)
                return null;

            var result = new CatalogMedia(parent, e);

            // A missing record returns null, while a record that exists but is not readable throws
            // access denied.
            if (!result.Authorized(context, "media:read"))
                throw new RestAccessDeniedException();

            return result;
        }

        public override IEnumerable<CatalogMedia> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            var definition = parent as CatalogItemPackage;
            if (definition == null)
                yield break;

            foreach (var current in definition.Data.Media.List(context.Elevated, behavior, access))
            {
                var e = new CatalogMedia(parent, current);

                // Unlike Get, unlisted records are skipped silently, so callers simply see fewer
                // items.
                if (!e.Authorized(context, "media:list"))
                    continue;

                yield return e;
            }
        }
    }
}
