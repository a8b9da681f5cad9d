/*
 * Resolves Guid identifiers to business entities and defines the entity base classes that gate
 * commits, deletes and REST updates behind authorization. Entities maps CLR types to EntityType
 * values, and EntityType values to lookup delegates. A lookup first checks the caller's
 * EnvironmentContext cache, then calls the delegate, and writes any result back into the context.
 * When only an id is known, the shared data cache or the data layer supplies the entity's type
 * before the lookup is chosen. Entity, Entity<TID> and Entity<TID, TDataObject> add parent
 * traversal, policy evaluation and data-object wrapping in layers, and subclasses supply
 * InternalCommit, InternalDelete and Set.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Json;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    public static class Entities
    {
        /// <summary>
        /// Shared by all callers and contexts. Get(context, id) reads it to learn an entity's
        /// EntityType from its Guid alone, and that type then selects the lookup delegate.
        /// </summary>
        private static readonly EntityCache<Guid, Galdezo.Server.DAL.Entity, EntityCacheable> data = new EntityCache<Guid, Galdezo.Server.DAL.Entity, EntityCacheable>(8 * 60 * 60, 256);

        /// <summary>
        /// Maps CLR types to EntityType. GetEntityType tries an exact key first and then falls back
        /// to any key the runtime type derives from, which is how subclasses of
        /// FilterCollectionBase resolve to FilterCollection.
        /// </summary>
        private static readonly Dictionary<Type, EntityType> types = new Dictionary<Type, EntityType>
        {
            { typeof(System), EntityType.System },
            { typeof(Server), EntityType.Server },
            { typeof(Zone), EntityType.Zone },
            { typeof(Tag), EntityType.Tag },
            { typeof(IdentitySource), EntityType.IdentitySource },
            { typeof(IdentityProvider), EntityType.IdentityProvider },
            { typeof(Device), EntityType.Device },
            { typeof(User), EntityType.User },
            { typeof(Group), EntityType.Group },
            { typeof(DeviceCollection), EntityType.DeviceCollection },
            { typeof(Package), EntityType.Package },
            { typeof(PackageSnapshot), EntityType.PackageSnapshot },
            { typeof(ActionSet), EntityType.ActionSet },
            { typeof(Action), EntityType.Action },
            { typeof(FilterSet), EntityType.FilterSet },
            { typeof(Filter), EntityType.Filter },
            { typeof(Workspace), EntityType.Workspace },
            { typeof(Policy), EntityType.Policy },
            { typeof(Context), EntityType.Context },
            { typeof(View), EntityType.View },
            { typeof(MailServer), EntityType.MailServer },
            { typeof(License), EntityType.License },
            { typeof(Team), EntityType.Team },
            { typeof(Authenticator), EntityType.Authenticator },
            { typeof(Connector), EntityType.Connector },
            { typeof(Task), EntityType.Task },
            { typeof(Credential), EntityType.Credential },
            { typeof(ScheduledTask), EntityType.ScheduledTask },
            { typeof(Session), EntityType.Session },
            { typeof(Content), EntityType.Content },
            { typeof(FilterCollectionBase), EntityType.FilterCollection },
            { typeof(Deployment), EntityType.Deployment },
            { typeof(Certificate), EntityType.Certificate },
            { typeof(MailTemplate), EntityType.MailTemplate },
            { typeof(PersonalPackage), EntityType.PersonalPackage }
        };

        /// <summary>
        /// Package and PersonalPackage share Packages.GetById. Some types are listed in types but
        /// have no delegate here, such as User, Group and View. For those, GetEntity returns null
        /// unless the context already holds the entity or a delegate is added through Register.
        /// </summary>
        private static readonly Dictionary<EntityType, GetById> lookups = new Dictionary<EntityType, GetById>
        {
            { EntityType.System, System.GetByID },
            { EntityType.Server, Servers.GetAny },
            { EntityType.Zone, Zones.GetById },
            { EntityType.Tag, Tags.GetById },
            { EntityType.IdentitySource, IdentitySources.Instance },
            { EntityType.IdentityProvider, IdentityProviders.Find },
            { EntityType.Device, Devices.Current },
            { EntityType.DeviceCollection, DeviceCollections.GetAny },
            { EntityType.Package, Packages.GetById },
            { EntityType.PackageSnapshot, PackageSnapshots.Read },
            { EntityType.ActionSet, ActionSets.GetById },
            { EntityType.Action, Actions.GetById },
            { EntityType.FilterSet, FilterSets.InternalGet },
            { EntityType.Filter, Filters.InternalGet },
            { EntityType.Workspace, Workspaces.GetInternal },
            { EntityType.Policy, Policies.Find },
            { EntityType.Context, Contexts.GetById },
            { EntityType.MailServer, MailServers.GetAny },
            { EntityType.License, Licenses.GetById },
            { EntityType.Team, Teams.GetInternal },
            { EntityType.Authenticator, Authenticators.Find },
            { EntityType.Connector, Connectors.get },
            { EntityType.Credential, Credentials.Lookup },
            { EntityType.ScheduledTask, ScheduledTasks.Lookup },
            { EntityType.Session, Sessions.GetAny },
            { EntityType.Content, Contents.GetById },
            { EntityType.FilterCollection, FilterCollections.Load },
            { EntityType.Deployment, Deployments.Get },
            { EntityType.Task, Tasks.FetchTask },
            { EntityType.Certificate, Certificates.Singleton },
            { EntityType.MailTemplate, MailTemplates.GetInternal },
            { EntityType.PersonalPackage, Packages.GetById }
        };

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the type is already mapped, or if the entity
        /// already has a lookup when one is given. With a null lookup only the type mapping is
        /// added, so GetEntity still finds nothing for that type outside the context cache.
        /// </summary>
        public static void Register(EntityType entity, Type type, GetById lookup = null)
        {
            types.Add(type, entity);
            if (lookup != null)
                lookups.Add(entity, lookup);
        }

        public static EntityType Get(Type type)
        {
            return GetEntityType(type);
        }

        public static Entity<Guid> Get(EntityType type, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            return GetEntity(type, id, behavior, access);
        }

        public static Entity<Guid> Get(EnvironmentContext context, EntityType type, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            return GetEntity(context, type, id, behavior, access);
        }

        /// <summary>
        /// Example: typeof(Zone) hits the exact key and returns EntityType.Zone at once. A type
        /// with no exact key is tested against each key with IsAssignableFrom in enumeration order,
        /// and the first match wins. Unmatched types yield Unknown, which GetEntity answers with
        /// null.
        /// </summary>
        internal static EntityType GetEntityType(Type type)
        {
            if (types.TryGetValue(type, out var entity))
                return entity;

            foreach (var kv in types)
            {
                if (kv.Key.IsAssignableFrom(type))
                    return kv.Value;
            }

            return EntityType.Unknown;
        }

        internal static Entity<Guid> GetEntity(EntityType entity, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            return GetEntity(EnvironmentContext.Current, entity, id, behavior, access);
        }

        /// <summary>
        /// The context cache is checked before the lookup delegate, and a non-null delegate result
        /// is passed to CacheEntity on the same context. A null context skips both cache steps.
        /// When the type has no delegate, the result stays null.
        /// </summary>
        internal static Entity<Guid> GetEntity(EnvironmentContext context, EntityType type, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            if (type == EntityType.Unknown)
                return null;

            var result = context?.GetEntity<Entity<Guid>>(id, behavior);
            if (result != null)
                return result;

            if (lookups.TryGetValue(type, out var lookup))
            {
                result = lookup(context, id, behavior, access);

                if (result != null)
                    context?.CacheEntity(result);
            }

            return result;
        }

        public static Entity<Guid> Get(Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            return Get(EnvironmentContext.Current, id, behavior, access);
        }

        /// <summary>
        /// Handles callers that know only the id. A hit in the context cache is returned as is.
        /// Otherwise the shared data cache is read unless behavior is Bypass. On a miss, the data
        /// layer's record for the id is passed to data.Get. A missing record or an Unknown type
        /// yields null; any other type continues through GetEntity.
        /// </summary>
        public static Entity<Guid> Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            EntityCacheable entity = null;

            if (context != null)
            {
                var cached = context.GetEntity<Entity<Guid>>(id, behavior);
                if (cached != null)
                    return cached;
            }

            // Bypass skips only the shared cache; the data-layer read below still receives the
            // same behavior value.
            if (behavior != CacheBehavior.Bypass)
                entity = data.Get(id);

            if (entity == null)
                entity = data.Get(Galdezo.Server.DAL.Entities.Get(id, behavior));

            if (entity == null || entity.Type == EntityType.Unknown)
                return null;

            var result = GetEntity(context, entity.Type, id, behavior, access);
            if (result != null && context != null)
                context.CacheEntity(result);

            return result;
        }

        /// <summary>
        /// The EntityType comes from typeof(T), not from the stored record, and the result is cast
        /// with as. A T that maps to Unknown, or a loaded entity of another class, therefore yields
        /// null instead of throwing.
        /// </summary>
        public static T Get<T>(Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default) where T : class, IEntity
        {
            return GetEntity(EnvironmentContext.Current, GetEntityType(typeof(T)), id, behavior, access) as T;
        }

        public static T Get<T>(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default) where T : class, IEntity
        {
            return GetEntity(context, GetEntityType(typeof(T)), id, behavior, access) as T;
        }

        public static int Clean()
        {
            return Galdezo.Server.DAL.Entities.Clean();
        }

        /// <summary>
        /// GetEntity passes the caller's context straight through, so a delegate may receive null.
        /// </summary>
        public delegate Entity<Guid> GetById(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access);
    }

    /// <summary>
    /// Wraps a data object whose state decides what may be committed or patched, and ID reads
    /// straight from it. Authorization is Self, so for user-token contexts Authorized goes on to
    /// the zone license and policy checks.
    /// </summary>
    [RestResource(Name = "Galdezo.Server.BLL.Entity")]
    public abstract class Entity<TID, TDataObject> : Entity<TID>, IRestEntity, IEntity where TDataObject : Galdezo.DAL.DataObject<TID>
    {
        [RestProperty]
        public override TID ID => data.ID;
        protected internal override AuthorizationType Authorization => AuthorizationType.Self;

        protected readonly TDataObject data;

        protected Entity(TDataObject data)
        {
            this.data = data;
        }

        public Galdezo.DAL.DataObjectState ObjectState => data.ObjectState;
        /// <summary>
        /// Casts the data object to DataObjectVersioned; when TDataObject is not versioned, the
        /// cast throws InvalidCastException.
        /// </summary>
        public ulong ObjectVersion => ((Galdezo.DAL.DataObjectVersioned)(object)data).ObjectVersion;

        /// <summary>
        /// Receives the data object's state so an override can tell a New record from an existing
        /// one. The default throws, so a subclass that is to be committed must override it.
        /// </summary>
        protected internal virtual void InternalCommit(EnvironmentContext context, Galdezo.DAL.DataObjectState state)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Sealed so that every commit of a data-backed entity passes the ReadOnly check before
        /// reaching the state-aware overload.
        /// </summary>
        protected sealed override void InternalCommit(EnvironmentContext context)
        {
            if (data.ObjectState == Galdezo.DAL.DataObjectState.ReadOnly)
                throw new InvalidOperationException("Cannot commit non-virtual entities");

            InternalCommit(context, data.ObjectState);
        }

        /// <summary>
        /// Replaces the base class's explicit Patch for data-backed entities. It rejects ReadOnly
        /// objects before checking authorization, and it authorizes UPDATE rather than PATCH. The
        /// entity is cached in the session context only when TID is Guid.
        /// </summary>
        IRestEntity IRestEntity.Patch(RestRequestContext request, RestEntry input)
        {
            var context = request.Session as EnvironmentContext;

            if (data.ObjectState == Galdezo.DAL.DataObjectState.ReadOnly)
                throw new InvalidOperationException("Cannot update non-virtual entities");

            if (!Authorized(context, "UPDATE"))
                throw new RestAccessDeniedException();

            input.Update(this);
            Commit(context);

            if (this is Entity<Guid> entity)
                context.CacheEntity(entity);

            return this;
        }

        /// <summary>
        /// Both sides are cast to DataObjectVersioned, so the result is that type's CompareTo of
        /// this entity's data against the given object.
        /// </summary>
        protected internal virtual int CompareTo(TDataObject data)
        {
            return ((Galdezo.DAL.DataObjectVersioned)(object)this.data).CompareTo((Galdezo.DAL.DataObjectVersioned)(object)data);
        }
    }

    public abstract class Entity<TID> : Entity, IRestEntity, IEntity, IRestEntity<TID>
    {
        [RestProperty]
        public abstract TID ID { get; }
        public abstract IEntity Parent { get; }

        IEntity IEntity.Parent => Parent;
        string IRestEntity.ID => ID.ToString();
        string IEntity.ID => ID.ToString();

        /// <summary>
        /// The default reports no dependents; subclasses override it to list entities that depend
        /// on this one.
        /// </summary>
        public virtual IEnumerable<EntityDependency> Dependents(CacheBehavior behavior)
        {
            return new EntityDependency[0];
        }
    }

    /// <summary>
    /// Root of the hierarchy, with no id and no parent. It holds the commit and delete walks up the
    /// parent chain and the authorization pipeline that every entity shares.
    /// </summary>
    [RestResource]
    public abstract class Entity : IRestEntity, IEntity
    {
        IEntity IEntity.Parent => null;

        /// <summary>
        /// Flags read by Commit, Delete and Authorized. Parent makes an ancestor receive
        /// ChildCommit and ChildDelete, Self enables zone and policy checks, and Depth requires the
        /// parent's BROWSE right for actions other than READ.
        /// </summary>
        protected internal virtual AuthorizationType Authorization => AuthorizationType.Parent;
        protected internal virtual EffectiveDepth AuthorizationDepth => EffectiveDepth.Top;

        AuthorizationType IEntity.Authorization => Authorization;

        string IRestEntity.ID => throw new NotImplementedException();
        string IEntity.ID => throw new NotImplementedException();

        protected virtual void InternalCommit(EnvironmentContext context)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Calls ChildCommit on each consecutive ancestor that has the Parent flag and stops at the
        /// first one without it, which is not notified. Example: for grandparent G without the
        /// flag, parent P with it, and this entity E, only P.ChildCommit runs, then
        /// E.InternalCommit.
        /// </summary>
        public void Commit(EnvironmentContext context)
        {
            var parent = ((IEntity)this).Parent as Entity;

            while (parent != null && (parent.Authorization & AuthorizationType.Parent) == AuthorizationType.Parent)
            {
                parent.ChildCommit(context, this);
                parent = ((IEntity)parent).Parent as Entity;
            }

            InternalCommit(context);
        }

        public void Commit()
        {
            Commit(EnvironmentContext.Current);
        }

        protected virtual void ChildCommit(EnvironmentContext context, Entity child)
        {
        }

        protected internal virtual bool IsAuthorized(EnvironmentContext environment, string action)
        {
            return true;
        }

        private static readonly Policy[] emptyPolicies = new Policy[0];

        /// <summary>
        /// Returns the nearest ancestor whose class is T or derives from it. When the direct parent
        /// does not match, the search continues through the parent's own Find&lt;T&gt;. Matching
        /// uses exact type or IsSubclassOf, so an interface T never matches.
        /// </summary>
        public T Find<T>() where T : class, IEntity
        {
            var parent = ((IEntity)this).Parent;
            while (parent != null)
            {
                var type = parent.GetType();
                if (type == typeof(T) || type.IsSubclassOf(typeof(T)))
                    return parent as T;

                parent = parent.Find<T>();
            }

            return null;
        }

        /// <summary>
        /// Counts depth down by one for each ancestor and returns an empty set at zero or at the
        /// root. Example: depth 2 asks the parent with 1, which asks its own parent with 0 and gets
        /// nothing. Policies therefore come only from an override somewhere in the chain.
        /// </summary>
        protected internal virtual IEnumerable<Policy> Effective(EnvironmentContext context, EffectiveDepth depth, CacheBehavior behavior)
        {
            if (depth == 0)
                return emptyPolicies;

            return ((IEntity)this).Parent?.Effective(context, depth - 1, behavior) ?? emptyPolicies;
        }

        private static readonly IRestAnnotation[] noAnnotations = new IRestAnnotation[0];

        /// <summary>
        /// Annotations are produced only at full OData metadata. Each one runs the whole Authorized
        /// check, for UPDATE and for DELETE.
        /// </summary>
        protected virtual IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
        {
            if (request.Metadata != ODataMetadataLevel.Full)
                return noAnnotations;

            var context = request.Session as EnvironmentContext;
            return new IRestAnnotation[] {
                new Galdezo.Rest.Annotations.RestBooleanAnnotation("UPDATE", Authorized(context, "UPDATE")),
                new Galdezo.Rest.Annotations.RestBooleanAnnotation("DELETE", Authorized(context, "DELETE"))
            };
        }

        public bool Authorized(EnvironmentContext context, string action)
        {
            return Authorized(context, AuthorizationDepth, action);
        }

        /// <summary>
        /// Checks run in order, and the first decisive one wins. With the Depth flag, any action
        /// other than READ needs a parent that grants BROWSE. Next comes the IsAuthorized hook.
        /// Then contexts that are not token contexts, and system tokens, are allowed, and so are
        /// entities without the Self flag. Only Self entities under a user token reach the license
        /// and policy steps.
        /// </summary>
        public bool Authorized(EnvironmentContext context, EffectiveDepth depth, string action)
        {
            if ((Authorization & AuthorizationType.Depth) == AuthorizationType.Depth)
            {
                if (!action.Equals("READ"))
                {
                    var parent = ((IEntity)this).Parent as Entity;

                    if (parent == null || !parent.Authorized(context, "BROWSE"))
                        return false;
                }
            }

            if (!IsAuthorized(context, action))
                return false;

            if (!(context is EnvironmentContextToken token) || context.Token is AccessTokenSystem)
                return true;

            if ((Authorization & AuthorizationType.Self) == 0)
                return true;

            // The request entry bundles the token, the action and this entity. The action key
            // joins the action and the native type with a colon; for example, DELETE on an entity
            // whose NativeType is N becomes DELETE:N.
            var self = Database.Model.ToEntry(this);
            var request = Database.Model.CreateEntry(new Dictionary<string, object>
            {
                { "context", token.ToEntry() },
                { "action", action },
                { "entity", self }
            });

            var actionType = action + ":" + self.NativeType;
            // An enabled zone's license can deny the action before any policy is consulted; a null
            // or disabled zone skips this step.
            if (context.Zone?.Enabled ?? false)
                if (!context.Zone.License.OnAuthorization(request, actionType))
                    return false;

            // Policies are gathered to AuthorizationDepth with the cache bypassed. The first
            // policy that matches grants access, and no match means denial.
            foreach (var policy in Effective(context, AuthorizationDepth, CacheBehavior.Bypass))
            {
                if (policy.Match(request, actionType))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// By default deletion throws RestMethodNotSupportedException, so only subclasses that
        /// override this can be deleted.
        /// </summary>
        protected virtual void InternalDelete(EnvironmentContext context)
        {
            throw new RestMethodNotSupportedException();
        }

        /// <summary>
        /// Uses the same ancestor walk as Commit, calling ChildDelete before InternalDelete. This
        /// method checks no authorization itself; EntityAttribute's InternalDelete makes its own
        /// DELETE check.
        /// </summary>
        public void Delete(EnvironmentContext context)
        {
            var parent = ((IEntity)this).Parent as Entity;

            while (parent != null && (parent.Authorization & AuthorizationType.Parent) == AuthorizationType.Parent)
            {
                parent.ChildDelete(context, this);
                parent = ((IEntity)parent).Parent as Entity;
            }

            InternalDelete(context);
        }

        public void Delete()
        {
            Delete(EnvironmentContext.Current);
        }

        protected virtual void ChildDelete(EnvironmentContext context, Entity child)
        {
        }

        protected internal virtual void Set(EnvironmentContext context, string segment, IRestEntity input)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Requires UPDATE on this entity, then applies the segment and commits this entity before
        /// committing the input when the input is an Entity. A Guid-keyed input is then cached in
        /// the session context.
        /// </summary>
        void IRestEntity.Set(RestRequestContext request, string segment, IRestEntity input)
        {
            var context = request.Session as EnvironmentContext;

            if (!Authorized(context, "UPDATE"))
                throw new RestAccessDeniedException();

            Set(context, segment, input);
            Commit(context);

            if (input is Entity inputEntity)
                inputEntity.Commit(context);

            if (input is Entity<Guid> inputGuid)
                context.CacheEntity(inputGuid);
        }

        /// <summary>
        /// Used by entities without a data object. It authorizes PATCH, applies the entry's values,
        /// commits, and caches Guid-keyed entities in the session context. Entity&lt;TID,
        /// TDataObject&gt; replaces it with its own version.
        /// </summary>
        IRestEntity IRestEntity.Patch(RestRequestContext request, RestEntry input)
        {
            var context = request.Session as EnvironmentContext;

            if (!Authorized(context, "PATCH"))
                throw new RestAccessDeniedException();

            input.Update(this);
            Commit(context);

            if (this is Entity<Guid> key)
                context.CacheEntity(key);

            return this;
        }

        void IRestEntity.Delete(RestRequestContext request)
        {
            Delete(request.Session as EnvironmentContext);
        }

        IEnumerable<Policy> IEntity.Effective(EnvironmentContext context, EffectiveDepth depth, CacheBehavior behavior)
        {
            return Effective(context, depth, behavior);
        }

        IEnumerable<IRestAnnotation> IRestEntity.GetAnnotations(RestRequestContext request)
        {
            return GetAnnotations(request);
        }
    }
}
