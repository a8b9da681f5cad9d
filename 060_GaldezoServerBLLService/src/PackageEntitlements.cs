/*
 * Lists a package's entitlements for the service layer, wrapping each business-layer entitlement
 * in a PackageEntitlement. Package creates a new instance on every Entitlements read. Listing is
 * lazy, so the package's entitlements are read only when the caller enumerates.
 */
using System.Collections.Generic;
using Galdezo.Cache;

namespace Galdezo.Server.BLL.Service
{
    public class PackageEntitlements : EntityCollection<string, PackageEntitlement>
    {
        private readonly global::Galdezo.Server.BLL.Package package;

        internal PackageEntitlements(global::Galdezo.Server.BLL.Package package)
        {
            this.package = package;
        }

        /// <summary>
        /// Entitlements at any stage other than Production are skipped, so callers never see pending
        /// ones.
        /// </summary>
        protected override IEnumerable<PackageEntitlement> List(EnvironmentContext context, CacheBehavior behavior = 0, CacheAccess access = 0)
        {
            // The read uses context.Elevated together with the caller's cache settings, so the
            // stage filter below is what limits which entitlements are returned.
            foreach (var entitlement in package.Entitlements.List(context.Elevated, behavior, access))
            {
                if (entitlement.Stage == PackageEntitlementStage.Production)
                {
                    yield return new PackageEntitlement(entitlement);
                }
            }
        }

        protected override PackageEntitlement Get(EnvironmentContext context, string id, CacheBehavior behavior = 0, CacheAccess access = 0)
        {
            return null;
        }
    }
}
