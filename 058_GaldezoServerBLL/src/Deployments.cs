/*
 * Presents a tenant's packages as deployments. Each package is loaded through the elevated context
 * with its "Snapshot" dependency and wrapped in a Deployment. Authorization is then checked
 * against the caller's own context, so the caller's rights filter the results and not the data
 * access. Reads that are denied throw, while listings skip denied entries. Adding is only allowed
 * with an empty PackageID, which is then set to the tenant before the deployment is committed.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    public class Deployments : EntitySetArchive<Guid, Deployment>
    {
        private readonly Guid _tenant;
        /// <summary>
        /// Packages set for the same tenant, created once in the constructor and used by the
        /// instance Get and List.
        /// </summary>
        private readonly Packages _packages;

        internal static Deployments Instance(Guid tenant)
        {
            return Singleton<Guid, Deployments>.Instance(tenant, t => new Deployments(t));
        }

        protected override IEntity Parent => Entities.Get((EnvironmentContext) EnvironmentContext.Current?.Elevated, _tenant);

        private Deployments(Guid tenant)
        {
            _tenant = tenant;

            _packages = Packages.Instance(tenant);
        }

        public override void Add(EnvironmentContext context, Deployment entity)
        {
            // Callers must leave PackageID as Guid.Empty; any other value is rejected before
            // anything is committed.
            if (!entity.PackageID.Equals(Guid.Empty)) throw new ArgumentException("Specifying PackageID is not allowed. This field will be automatically assigned.", nameof(entity.PackageID));
            
            entity.PackageID = _tenant;

            entity.Commit(context);
        }

        /// <summary>
        /// Dependency names asked for with every package load, so each deployment wraps a package
        /// that includes its Snapshot.
        /// </summary>
        private static readonly HashSet<string> _dependencies = new HashSet<string> {"Snapshot"};

        /// <summary>
        /// Static lookup through Packages.Get with no archived flag, unlike the instance overload
        /// below; null means no such package.
        /// </summary>
        internal static Deployment Get(EnvironmentContext c, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            var package = (Package)Packages.Get(c.Elevated, _dependencies, id, behavior, access);
            
            if (package == null)
            {
                return null;
            }

            var deployment = new Deployment(package);

            if (!deployment.Authorized(c, "Read")) throw new RestAccessDeniedException();

            return deployment;
        }

        public override Deployment Get(EnvironmentContext context, Guid id, bool archived, CacheBehavior behavior, CacheAccess access)
        {
            // The package is read with elevated rights; the caller's own rights are only checked
            // on the resulting Deployment.
            var package = _packages.Get((EnvironmentContext)context.Elevated, _dependencies, id, archived, behavior, access);

            if (package == null)
            {
                return null;
            }

            var deployment = new Deployment(package);

            if (!deployment.Authorized(context, "Read")) throw new RestAccessDeniedException();

            return deployment;
        }

        public override IEnumerable<Deployment> List(EnvironmentContext context, bool archived, 
            CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // Lazy: packages are loaded as the caller enumerates, and each is wrapped before its
            // authorization check.
            foreach (var package in _packages.List((EnvironmentContext)context.Elevated, _dependencies, archived, behavior, access))
            {
                var deployment = new Deployment(package);

                if (!deployment.Authorized(context, "List")) continue;

                yield return deployment;
            }
        }

        /// <summary>
        /// Duplicate IDs collapse in the set, so {a, a, b} matches at most two deployments. An
        /// empty input yields nothing without listing at all; otherwise the full listing is scanned
        /// and filtered by the set.
        /// </summary>
        internal IEnumerable<Deployment> List(EnvironmentContext c, IEnumerable<Guid> ids, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            var all = new HashSet<Guid>(ids);

            if (all.Count == 0) yield break;

            foreach (var deployment in List(c, behavior, access))
            {
                if (!all.Contains(deployment.ID)) continue;

                yield return deployment;
            }
        }
    }
}
