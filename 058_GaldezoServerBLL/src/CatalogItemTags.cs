/*
 * Exposes the workspace-type tags attached to a catalog item as a read-only entity collection
 * under that item. Only "list" is authorised, and only package items have tags; for any other
 * item, Get returns null and List yields nothing. Each result wraps a zone-level tag in a
 * WorkspaceTag tied to this item.
 */
using Galdezo.Cache;
using Galdezo.Server.DAL;
using System;
using System.Collections.Generic;

namespace Galdezo.Server.BLL
{
    public class CatalogItemTags : EntityCollection<Guid, WorkspaceTag>
    {
        private readonly CatalogItem catalogItem;

        public override IEntity Parent => catalogItem;

        protected internal override AuthorizationType Authorization => AuthorizationType.Self;

        internal CatalogItemTags(CatalogItem catalogItem)
        {
            this.catalogItem = catalogItem;
        }

        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            // Every action other than "list" is refused before the base check runs, so the
            // collection cannot be created, changed or deleted through this route.
            return action.Equals("list") && base.IsAuthorized(environment, action);
        }

        public override WorkspaceTag Get(EnvironmentContext context, Guid id, Cache.CacheBehavior behavior, Cache.CacheAccess access)
        {
            if (this.catalogItem is CatalogItemPackage package)
            {
                // Resolves the id against the zone's tag store with default cache settings, then
                // rejects tags that are not workspace tags.
                var tag = context.Zone.Tags.Get(id, Cache.CacheBehavior.Default, Cache.CacheAccess.Default);
                if (tag == null || tag.Type != TagType.Workspace)
                {
                    return null;
                }
                return new WorkspaceTag(this.catalogItem, tag);
            }
            return null;
        }

        public override IEnumerable<WorkspaceTag> List(EnvironmentContext context, Cache.CacheBehavior behavior = Cache.CacheBehavior.Default, Cache.CacheAccess access = Cache.CacheAccess.Default)
        {
            if (this.catalogItem is CatalogItemPackage package)
            {
                // The DAL supplies the tag IDs linked to the package's data ID, and the zone store
                // then loads them with elevated rights from valid cached entries.
                foreach (var tag in context.Zone.Tags.List(context.Elevated, Galdezo.Server.DAL.EntityTags.List(package.Data.ID, CacheBehavior.Valid), CacheBehavior.Valid, CacheAccess.Read))
                {
                    if (tag.Type != TagType.Workspace)
                    {
                        continue;
                    }
                    yield return new WorkspaceTag(this.catalogItem, tag);
                }
            }
        }
    }
}
