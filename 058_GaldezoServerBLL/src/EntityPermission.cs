/*
 * Represents one permission grant that binds an identity to a policy on a parent entity, stored in
 * an EntityPolicy record whose ID field holds the identity key and whose Parent field holds the
 * owning entity. Outside the system database the stored key is the identity's zone ID, a colon and
 * the identity ID, and the ID getter strips that prefix again for callers. Policy lookups go
 * through the parent zone's policy set when the parent is a zone, otherwise through the global
 * entity store. Commit and delete check the caller's access before writing to the EntityPolicies
 * data layer.
 */
using System;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class EntityPermission : Entity<string, EntityPolicy>, IEntity
    {
        public override string ID
        {
            get
            {
                var id = base.ID;

                if (ParentID.Equals(Database.System.ID))
                {
                    return id;
                }

                var n = id.IndexOf(':');

                if ((n > 0) && (n < id.IndexOf('\\')))
                {
                    return id.Substring(n + 1);
                }

                return id;
            }
        }

        [RestProperty(Required = true, Nullable = false)]
        public Policy Policy
        {
            // ReSharper disable once ArrangeAccessorOwnerBody
            get
            {
                var context = EnvironmentContext.Current;

                // A parent that is not a zone, including a missing parent, falls back to the
                // global policy lookup.
                var zone = Parent as Zone;

                if (zone == null)
                {
                    return Entities.Get<Policy>(context, data.Policy);
                }

                return zone.Policies.Get(context, data.Policy);
            }
            set
            {
                data.Policy = value.ID;
            }
        }

        [RestProperty(Required = true, Nullable = false)]
        public Identity Identity
        {
            // ReSharper disable once ArrangeAccessorOwnerBody
            get
            {
                // The lookup uses the full stored key, zone prefix included, not the stripped ID.
                return Identities.Lookup(EnvironmentContext.Current, data.ID, CacheBehavior.Default);
            }
            set
            {
                // The stored key is built from the identity's own zone, so an identity outside any
                // zone, or of a type other than user, group or context, is rejected before
                // anything is written.
                var zone = value.Find<Zone>();

                if (zone == null)
                {
                    throw new ArgumentException("invalid zone identity", "ID");
                }

                if (value.Type != IdentityType.User && value.Type != IdentityType.Group && value.Type != IdentityType.Context)
                {
                    throw new ArgumentException("invalid zone assembly receiver", "ID");
                }

                data.ID = zone.ID + ":" + value.ID;
            }
        }

        [RestProperty(Searchable = true)]
        public IdentityRef IdentityRef
        {
            get
            {
                // ReSharper disable once ArrangeAccessorOwnerBody
                return BLL.IdentityRef.Get(EnvironmentContext.System, data.ID);
            }
        }

        [RestProperty(Searchable = true)]
        public EntityRef PolicyRef
        {
            get
            {
                // Reference lookups here use the elevated form of the current context rather than
                // the caller's own context.
                var context = EnvironmentContext.Current.Elevated;
                
                return EntityRef.Get(context, EntityType.Policy, data.Policy);
            }
        }

        [RestProperty]
        public EntityRef Source
        {
            get
            {
                var context = EnvironmentContext.Current.Elevated;

                return EntityRef.Get(context, data.Parent);
            }
        }

        internal string IdentityID
        {
            get
            {
                return data.ID;
            }

            set
            {
                data.ID = value;
            }
        }

        internal Guid PolicyID
        {
            get
            {
                return data.Policy;
            }
        }

        internal Guid ParentID
        {
            get
            {
                return data.Parent;
            }

            set
            {
                data.Parent = value;
            }
        }

        public override IEntity Parent
        {
            get
            {
                // The null-conditional passes a null context when there is no current context,
                // instead of throwing here.
                return Entities.Get(EnvironmentContext.Current?.Elevated, data.Parent, CacheBehavior.Default, CacheAccess.Read);
            }
        }

        public EntityPermission()
            : base(new EntityPolicy())
        { }

        internal EntityPermission(EntityPolicy data)
            : base(data)
        { }

        protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state)
        {
            // New records need Create access and existing ones Update access; the check runs
            // before any data-layer call, so a denied commit writes nothing.
            if (!Authorized(context, state == DataObjectState.New ? Galdezo.Common.AccessType.Create : Galdezo.Common.AccessType.Update))
            {
                throw new RestAccessDeniedException();
            }

            try
            {
                if (state == DataObjectState.New)
                {
                    EntityPolicies.Add(data);
                }
                else
                {
                    EntityPolicies.Modify(data);
                }
            }
            catch (DalException x)
            {
                // Only a duplicate key is turned into a REST duplicate error; every other
                // data-layer failure is rethrown with its original stack.
                switch (x)
                {
                    case DalDuplicateException _:
                        throw new RestDuplicateResourceException("duplicate entity permission");

                    default:
                        throw;
                }
            }
        }

        protected override void InternalDelete(EnvironmentContext context)
        {
            if (!Authorized(context, Galdezo.Common.AccessType.Delete))
            {
                throw new RestAccessDeniedException();
            }

            // Removal is addressed by the parent entity together with the full stored identity
            // key, not by the ID alone.
            EntityPolicies.Remove(data.Parent, data.ID);
        }
    }
}
