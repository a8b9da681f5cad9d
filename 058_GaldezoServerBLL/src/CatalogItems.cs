/*
 * Exposes a tenant's catalog items as a read-only REST set that cannot be added to. Each item is
 * built from the caller's package entitlements: the entitlements are summarized, the matching
 * workspace items are loaded from the data layer, and each entitlement's stage, edit, remove and
 * placement flags are copied onto its item. The item is then wrapped as a CatalogItemPackage.
 * Items whose entitlement entity is disabled or whose wrapper has no Snapshot are dropped, and
 * authorization is checked on the wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    public class CatalogItems : EntitySet<string, CatalogItem>, IRestEntitySet, IRestReadOnlyEntityCollection
    {
        /// <summary>
        /// Tenant GUID that scopes the workspace item lookup and resolves the parent Workspace.
        /// </summary>
        private readonly Guid _tenant;

        /// <summary>
        /// Fetched through the elevated context, so the parent lookup does not depend on the
        /// caller's rights; if there is no current context, null is passed on.
        /// </summary>
        protected override IEntity Parent => Entities.Get<Workspace>((EnvironmentContext)EnvironmentContext.Current?.Elevated, _tenant);

        private CatalogItems(Guid tenant)
        {
            _tenant = tenant;
        }

        /// <summary>
        /// The ordinal match on "Add" makes adding always refused, whoever asks; every other action
        /// goes to the base check.
        /// </summary>
        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            if (action.Equals("Add")) return false;

            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        /// Gets the instance for this tenant from Singleton, with the private constructor as the
        /// factory.
        /// </summary>
        internal static CatalogItems Instance(Guid tenant)
        {
            return Singleton<Guid, CatalogItems>.Instance(tenant, t => new CatalogItems(t));
        }

        /// <summary>
        /// Only IDs of exactly 36 characters that parse as a GUID are looked up; any other ID
        /// returns null. For example, a hyphenated GUID has 36 characters and is accepted, while
        /// the 32-digit form without hyphens or the 38-character form with braces is rejected.
        /// </summary>
        public override CatalogItem Get(EnvironmentContext context, string id, CacheBehavior behavior, CacheAccess access)
        {
            // "ID" from portal
            if (id.Length == 36 && Guid.TryParse(id, out var packageEntitlementId))
            {
                // Stays null when no summarized entitlement has this ID, which makes the method
                // return null.
                PackageEntitlements.ItemInput input = null;
                foreach (var entitlement in PackageEntitlements.Summarize(context, false, behavior, access))
                {
                    if (entitlement.ID.Equals(packageEntitlementId))
                    {
                        input = entitlement;
                        break;
                    }
                }

                if (input == null) return null;

                // Only the one matched entitlement is passed, so the first usable item is
                // returned.
                foreach (var item in DAL.WorkspaceItems.List(_tenant, context.User.ID, new[] { input }, CacheBehavior.Default, access))
                {
                    var entitlement = input;

                    if (!entitlement.Entity.Enabled) continue;

                    item.Stage = entitlement.Stage;
                    item.Editable = entitlement.Editable;
                    item.Removable = entitlement.Removable;

                    item.Workspace = entitlement.InWorkspace;
                    item.Desktop = entitlement.Desktop;
                    item.Taskbar = entitlement.Taskbar;
                    item.StartMenu = entitlement.StartMenu;
                    item.Source = 3; // 3: Specified as PackageEntitlement (explicitly pushed by administrator in portal)

                    var catalogItem = new CatalogItemPackage(item, entitlement.Entity);

                    if (catalogItem.Snapshot == null) continue;

                    // Unlike List, a lookup by ID that the caller may not read throws instead of
                    // being skipped.
                    if (!catalogItem.Authorized(context, "Read")) throw new RestAccessDeniedException();

                    return catalogItem;
                }

                return null;
            }

            return null;
        }

        public override IEnumerable<CatalogItem> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {            
            // Keyed by entitlement ID so each returned workspace item can find its entitlement;
            // Add throws if Summarize yields the same ID twice.
            var entitlements = new Dictionary<Guid, PackageEntitlements.ItemInput>(32);
            var names = new HashSet<string>();
            foreach (var ent in PackageEntitlements.Summarize(context, false, CacheBehavior.Default, CacheAccess.Read))
            {                
                // Entitlements not shown in the workspace are left out of the listing entirely.
                if (!ent.InWorkspace) continue;
                
                entitlements.Add(ent.ID, ent);
            }

            // Lazy: nothing below runs until the caller enumerates the result.
            foreach (var item in DAL.WorkspaceItems.List(_tenant, context.User.ID, entitlements.Values.ToArray(), CacheBehavior.Default, access))
            {
                // Relies on every returned item ID being one of the passed entitlement IDs; an
                // unknown ID would throw KeyNotFoundException.
                var entitlement = entitlements[item.ID];

                if (!entitlement.Entity.Enabled) continue;

                item.Stage = entitlement.Stage;
                item.Editable = entitlement.Editable;
                item.Removable = entitlement.Removable;

                item.Workspace = entitlement.InWorkspace;
                item.Desktop = entitlement.Desktop;
                item.Taskbar = entitlement.Taskbar;
                item.StartMenu = entitlement.StartMenu;
                item.Source = 3; // 3: Specified as PackageEntitlement (explicitly pushed by administrator in portal)

                var catalogItem = new CatalogItemPackage(item, entitlement.Entity);

                if (catalogItem.Snapshot == null) continue;
                
                // Items the caller may not list are skipped silently rather than failing the whole
                // listing.
                if (!catalogItem.Authorized(context, "List")) continue;
                
                names.Add(catalogItem.DisplayName.Trim());

                yield return catalogItem;
            }
        }
    }
}
