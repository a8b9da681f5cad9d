/*
 * Identity is an abstract REST entity keyed by a string. It exposes name, display name, type and
 * the events of its own zone, and hashes passwords. It also resolves the packages and deployments
 * it may use. Both lookups follow the same path: find the owning zone, fetch the unlocked
 * entitlements for the given identities, list the zone's items with those keys, and pair each item
 * with its entitlement stage and flags.
 */
using Galdezo.Cache;
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Galdezo.Server.BLL
{

    [RestResource]
    public abstract class Identity : Entity<string>, IEntityName
    {
        [RestProperty(Required = true, Nullable = false, Searchable = true)]
        public abstract string Name { get; set; }

        [RestProperty(Searchable = true)]
        public abstract string DisplayName { get; set; }

        [RestProperty]
        public abstract IdentityType Type { get; }

        [RestProperty]
        public Events Events => Events.Filter(this.Find<Zone>().ID, null, null, ID);

        protected internal override AuthorizationType Authorization => AuthorizationType.Self;

        internal static byte[] GetPasswordHash(string password)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // The hash is SHA-256 over the UTF-8 bytes of the password followed by the system
                // database ID. The leading empty string makes a null password hash as if it were
                // empty.
                return sha.ComputeHash(Encoding.UTF8.GetBytes("" + password + Galdezo.Server.BLL.Database.System.ID));
            }
        }

        [RestOperation(Type = RestOperationKind.Function)]
        public virtual IEnumerable<EffectivePackage> GetEffectivePackages(RestRequestContext request)
        {
            // If the session is not an EnvironmentContext, the cast passes null as the context.
            return GetEffectivePackages(request.Session as EnvironmentContext, new[] { ID }, CacheBehavior.Valid);
        }

        protected IEnumerable<EffectivePackage> GetEffectivePackages(EnvironmentContext context, string[] identities, CacheBehavior behavior = CacheBehavior.Default)
        {
            var zone = this.Find<Zone>();

            // The body is an iterator, so the zone lookup and this entitlement fetch run only when
            // the result is first enumerated.
            var packages = PackageEntitlements.GetUnlocked(zone.ID, identities, behavior);

            foreach (var package in zone.Packages.List(context, packages.Keys, behavior, CacheAccess.Read))
            {
                // Listed items with no entitlement under their ID are skipped rather than returned
                // without a stage.
                if (packages.TryGetValue(package.ID, out var entitle))
                {
                    yield return new EffectivePackage(package, entitle.Stage, entitle.Shared, entitle.Managed);
                }
            }
        }

        [RestOperation(Type = RestOperationKind.Function)]
        public virtual IEnumerable<EffectiveDeployment> GetEffectiveDeployments(RestRequestContext request)
        {
            return GetEffectiveDeployments(request.Session as EnvironmentContext, new[] { ID }, CacheBehavior.Valid);
        }

        protected IEnumerable<EffectiveDeployment> GetEffectiveDeployments(EnvironmentContext context, string[] identities, CacheBehavior behavior = CacheBehavior.Default)
        {
            var zone = this.Find<Zone>();

            var packages = PackageEntitlements.GetUnlocked(zone.ID, identities, behavior);

            // Deployments are listed with the same package entitlement keys and matched to
            // entitlements by deployment ID.
            foreach (var deployment in zone.Deployments.List(context, packages.Keys, behavior, CacheAccess.Read))
            {
                if (packages.TryGetValue(deployment.ID, out var entitle))
                {
                    yield return new EffectiveDeployment(deployment, entitle.Stage, entitle.Shared, entitle.Managed);
                }
            }
        }
    }
}
