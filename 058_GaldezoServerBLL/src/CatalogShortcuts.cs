/*
 * Exposes the enabled shortcuts from a package's current snapshot as a read-only REST collection
 * keyed by string ID. Get and List return results only when the item is a CatalogItemPackage. They
 * fetch shortcuts with the elevated context, skip disabled ones, wrap each in a CatalogShortcut,
 * and then check the caller's read access. Get throws when read access is denied, while List just
 * leaves that shortcut out. Create is always refused.
 */
using Galdezo.Cache;
using Galdezo.Common;
using System.Collections.Generic;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    public class CatalogShortcuts : EntitySet<string, CatalogShortcut>, IRestReadOnlyEntityCollection
    {
        #region --- Context ---------------------------------------------------

        private readonly CatalogItem mItem;
        private readonly Package mPackage;

        #endregion

        #region --- Internal properties ---------------------------------------

        internal Package Package { get { return mPackage; } }

        #endregion

        #region --- IEntity ---------------------------------------------------

        protected override IEntity Parent { get { return mItem; } }
        protected internal override AuthorizationType Authorization { get { return AuthorizationType.Parent; } }

        #endregion

        #region --- Construction ----------------------------------------------

        internal CatalogShortcuts(CatalogItem item)
        {
            mItem = item;
        }

        #endregion

        #region --- Access control --------------------------------------------

        /// <summary>
        /// Only Create is refused here. Every other action is decided by the base rules, and
        /// deletion is separately refused on each CatalogShortcut.
        /// </summary>
        protected internal override bool IsAuthorized(EnvironmentContext environment, string action) 
        {
            //  Deny adding things
            if (string.Equals(action, AccessType.Create))
                return false;
            return base.IsAuthorized(environment, action);
        }

        #endregion

        #region --- Actions ---------------------------------------------------

        #region Get

        /// <summary>
        /// Reads from CurrentSnapshot, so only shortcuts of the package's current snapshot can be
        /// found.
        /// </summary>
        public override CatalogShortcut Get(EnvironmentContext context, string id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.ReadWrite)
        {
            if (mItem is CatalogItemPackage item)
            {
                // Get the shortcut
                var shortcut = item.CurrentSnapshot.Shortcuts.Get(context.Elevated, id, behavior, access);
                // A disabled shortcut is reported as not found, the same as a missing one.
                if (shortcut == null || !shortcut.Enabled)
                    return null;

                // Setup wrapper
                var catalogShortcut = new CatalogShortcut((mItem) as CatalogItemPackage, shortcut);

                // Check authorization
                if (!catalogShortcut.Authorized(context, AccessType.Read))
                    throw new RestAccessDeniedException();

                // Return
                return catalogShortcut;
            }

            // Not found
            return null;
        }

        #endregion

        #region List

        /// <summary>
        /// Unlike the question list, the cache behavior is passed to the snapshot unchanged, with
        /// no CacheScope processing or Valid-to-Fresh mapping.
        /// </summary>
        public override IEnumerable<CatalogShortcut> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.ReadWrite)
        {
            // Check parent
            if (mItem is CatalogItemPackage item)
            {
                // Each shortcut is filtered lazily as the caller enumerates, so a shortcut is
                // skipped when it is disabled or when the caller cannot read it.
                foreach (var shortcut in item.CurrentSnapshot.Shortcuts.List(context.Elevated, behavior, access))
                {
                    if (!shortcut.Enabled)
                        continue;
                    var catalogShortcut = new CatalogShortcut((mItem) as CatalogItemPackage, shortcut);
                    // Check authorization
                    if (!catalogShortcut.Authorized(context, AccessType.Read))
                        continue;
                    yield return catalogShortcut;
                }
            }
        }

        #endregion

        #endregion
    }
}
