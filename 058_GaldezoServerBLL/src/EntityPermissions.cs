/*
 * Manages the permission grants attached to one entity, with one shared instance per entity ID.
 * The guid array given at creation supplies this entity's ID as its first element and the whole
 * set of IDs searched when inherited grants are listed. Lookups read EntityPolicy records from the
 * data layer, turn them into EntityPermission objects through a local cache, and filter or reject
 * them by the caller's read access. Effective policies for a context are resolved once and
 * memoized in that context.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    public class EntityPermissions : EntitySet<string, EntityPermission>
    {
        private readonly EntityCache<string, EntityPolicy, EntityPermission> cache = new EntityCache<string, EntityPolicy, EntityPermission>(14400, 4); //4 hour duration sweep duration

        private readonly Guid entity_id;

        private readonly HashSet<Guid> directoryScope;

        private EntityPermissions(Guid[] groupid)
        {
            // groupid must hold at least one element; the first is this set's own entity, and the
            // whole array, including it, forms the inherited scope.
            entity_id = groupid[0];

            directoryScope = new HashSet<Guid>(groupid);
        }

        internal static EntityPermissions Get(Guid[] groupid)
        {
            // Instances are keyed by the first ID alone, and the factory captures the array passed
            // to this call to build the scope.
            return Singleton<Guid, EntityPermissions>.Instance(groupid[0], guid => new EntityPermissions(groupid));
        }

        // ReSharper disable once ArrangeTypeMemberModifiers
        protected override IEntity Parent => Entities.Get(EnvironmentContext.Current?.Elevated, entity_id, CacheBehavior.Default, CacheAccess.Read);

        public override void Add(EnvironmentContext context, EntityPermission entity)
        {
            // Only unparented grants are accepted; the parent is then set to this set's entity
            // before committing, so Add cannot attach a grant that already names another parent.
            if (!entity.ParentID.Equals(Guid.Empty))
            {
                throw new ArgumentException("context", "invalid parent ID");
            }

            entity.ParentID = entity_id;

            entity.Commit(context);
        }

        public override EntityPermission Get(EnvironmentContext context, string id, CacheBehavior behavior, CacheAccess access)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new RestResourceNotFoundException(id);
            }

            var parents = new HashSet<Guid>();

            var n = id.IndexOf(':');

            if ((n >= 0) && (n <= id.IndexOf('\\')))
            {
                parents.Add(Database.System.ID);
            }
            else
            {
                if (entity_id.Equals(Database.System.ID))
                {
                    return null;
                }

                id = entity_id + ":" + id;

                parents.Add(entity_id);
            }

            var data = Galdezo.Server.DAL.EntityPolicies.Get(parents, id, behavior, access);

            if (data == null)
            {
                return null;
            }

            var entity = this.cache.Get(data);

            // A record that exists but is unreadable raises access denied rather than returning
            // null, so callers can tell the two cases apart.
            if (!entity.Authorized(context, Common.AccessType.Read))
            {
                throw new RestAccessDeniedException();
            }

            return entity;
        }

        public IEnumerable<EntityPermission> List(EnvironmentContext context, bool inherited, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = default(CacheAccess))
        {
            // inherited widens the query to every ID in the creation array, otherwise only this
            // entity's own grants are read; as an iterator, nothing is queried until the result is
            // enumerated.
            var directory_scope = inherited ? this.directoryScope : new HashSet<Guid>(new[] { entity_id });

            var entities = Galdezo.Server.DAL.EntityPolicies.List(directory_scope, behavior, access);

            foreach (var entity in Authorized(context, Common.AccessType.Read, this.cache.List(entities)))
            {
                yield return entity;
            }
        }

        public override IEnumerable<EntityPermission> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = default(CacheAccess))
        {
            return List(context, true, behavior, access);
        }

        public IEnumerable<EntityPermissionUsage> Usage(Policy policy, CacheBehavior behavior)
        {
            // Unlike List, results here are not filtered by caller access, and the scope is always
            // the inherited one.
            var entities = Galdezo.Server.DAL.EntityPolicies.List(this.directoryScope, behavior, CacheAccess.Read);

            foreach (var entity in this.cache.List(entities))
            {
                if (entity.PolicyID.Equals(policy.ID))
                {
                    yield return new EntityPermissionUsage { Identity = entity.IdentityRef, Entity = entity.Source };
                }
            }
        }

        public IEnumerable<Policy> Effective(EnvironmentContext context, CacheBehavior behavior)
        {
            // Results are memoized per context under this entity's ID, so a second call in the
            // same context skips the data layer; ToList fixes the list before it is stored.
            if (!context.Policies.TryGetValue(entity_id, out var effective))
            {
                var rs = Galdezo.Server.DAL.EntityPolicies.Resolve(entity_id, context.Identities, behavior);
                var policies = Policies.List(rs, behavior, CacheAccess.Read);

                effective = policies.ToList();

                context.Policies[entity_id] = effective;
            }

            return effective;
        }
    }
}
