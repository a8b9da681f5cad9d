/*
 * Lists the shortcuts of one package snapshot as service entities, converting each business-layer
 * shortcut lazily as the sequence is enumerated.
 */
using Galdezo.Cache;
using System.Collections.Generic;

namespace Galdezo.Server.BLL.Service
{
    public class PackageShortcuts : EntityCollection<string, PackageShortcut>
    {
        private readonly BLL.PackageSnapshot parent;

        internal PackageShortcuts(BLL.PackageSnapshot parent)
        {
            this.parent = parent;
        }

        protected override PackageShortcut Get(EnvironmentContext context, string id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            return null;
        }

        protected override IEnumerable<PackageShortcut> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // The query runs under context.Elevated rather than the caller's context, and the
            // cache behavior and access options pass through unchanged; nothing is fetched until
            // enumeration starts.
            foreach (Galdezo.Server.BLL.PackageShortcut shortcut in parent.Shortcuts.List(context.Elevated, behavior, access)) {
                yield return new Service.PackageShortcut(shortcut);
            }
        }
    }
}
