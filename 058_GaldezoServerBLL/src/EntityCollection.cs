using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;

namespace Galdezo.Server.BLL {
    /// <summary>
    /// Collection with Entites
    /// </summary>
    [RestResource( Name = "Galdezo.Server.BLL.EntityCollection" )]
    public abstract partial class EntityCollection<TID, TEntity> : IRestEntityCollection<TID, TEntity> where TEntity : Entity<TID> {

        /// <summary>
        /// Parent of this collection, Parent can be an Entity or null. When parent is null, this EntityCollection acts like an entity.
        /// </summary>
        public abstract IEntity Parent { get; }

        /// <summary>
        /// Get a single entity from this collection by ID.
        /// </summary>
        public abstract TEntity Get(EnvironmentContext context, TID id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read);

        /// <summary>
        /// Enumerates Entities in this collection.
        /// </summary>
        public abstract IEnumerable<TEntity> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read);

        /// <summary>
        /// Indicates the routing and privilege level for entities contained in this collection.
        /// </summary>
        protected internal virtual AuthorizationType Authorization { get { return AuthorizationType.Self; } }

        /// <summary>
        /// Indiciates the effective inclusion depth of Privileges.
        /// </summary>
        protected internal virtual EffectiveDepth AuthorizationDepth { get { return EffectiveDepth.Top; } }

        /// <summary>
        /// Defines the action of this collection targeted by the given context. If the action is authorized any 
        /// security check regarding the authorization type are skipped.
        /// </summary>
        protected internal virtual bool IsAuthorized(EnvironmentContext environment, string action) {
            return true;
        }

        /// <summary>
        /// Enumerates all effective policies in reverse parent order.
        /// </summary>
        protected internal virtual IEnumerable<Policy> Effective(EnvironmentContext context, EffectiveDepth depth, CacheBehavior behavior) {
            if( depth != EffectiveDepth.Self ) {
                var p = (this as IEntity).Parent;

                if( p != null ) {
                    var en = p.Effective(context, depth - 1, behavior).GetEnumerator();

                    try {
                        while( en.MoveNext() ) {
                            yield return en.Current;
                        }
                    } finally {
                        en.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Generic request for authorized access login for an token target using this EntityCollection instance as the context for the 
        /// access level given by the action parameter.
        /// </summary>
        public bool Authorized(EnvironmentContext context, string action) {
            return Authorized(context, AuthorizationDepth, action);
        }

        /// <summary>
        /// Generic request for authorized access login for an token target using this EntityCollection instance as the context for the 
        /// access level given by the action parameter.
        /// </summary>
        public bool Authorized(EnvironmentContext context, EffectiveDepth depth, string action) {
            var type = Authorization;
            var result = false;

            // Check Interfere Policy First
            if( (type & AuthorizationType.Self) > 0 && context is EnvironmentContextToken && !(context.Token is AccessTokenSystem) ) {
                var entry   = Database.Model.ToEntry(this);
                var token   = (context as EnvironmentContextToken).ToEntry();
                var payload = Database.Model.CreateEntry(
                    new Dictionary<string, object>(){
                        { "entity", entry },
                        { "token" , token },
                        { "action", action }
                    }
                );
                var path    = action.ToString() + "@" + entry.NativeType.ToString();

                if(IsAuthorized(context, action) && (context.Zone == null || (context.Zone.Enabled && context.Zone.License.OnAuthorization(payload, path)))) {
                    foreach(var p in Effective(context, depth, CacheBehavior.Default)) {
                        if(p.Match(payload, path)) {
                            result = true;
                            break;
                        }
                    }
                }
            } else {
                result = IsAuthorized(context, action);
            }

            // Check parent if we are authorized and authorization includes parent
            if( result && (type & AuthorizationType.Parent) > 0 && !action.Equals("read.parent") ) {
                if( !(Parent is Entity parent) || !parent.Authorized(context, "collection.read") ) {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Adds an entity to this collection.
        /// </summary>
        /// <exception cref="NotImplementedException">if this collection does not allow modifications</exception>
        public virtual void Add(EnvironmentContext context, TEntity entity) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Removes an entity from this collection.
        /// </summary>
        /// <exception cref="NotImplementedException">if this collection does not allow modifications</exception>
        public virtual void Remove(EnvironmentContext context, TEntity entity) {
            throw new NotImplementedException();
        }

        /// <see cref="IEntityCollection.Add(IEntity)"/>
        public void Add(TEntity entity) {
            Add(EnvironmentContext.Current, entity);
        }

        /// <see cref="IRestEntityCollection.Add(RestRequestContext,IRestEntity)"/>
        void IRestEntityCollection.Add(RestRequestContext request, IRestEntity entity) {
            var context = request.Session as EnvironmentContext;

            if(entity is TEntity value) {
                Add(context, value);

                return;
            }

            throw new RestBadRequestException();
        }

        /// <see cref="IEntityCollection.Get(TID,CacheBehavior,CacheAccess)"/>
        public TEntity Get(TID id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read) {
            return Get(EnvironmentContext.Current, id, behavior, access);
        }

        /// <see cref="IRestEntityCollection.Get(RestRequestContext,string)"/>
        IRestEntity IRestReadOnlyEntityCollection.Get(RestRequestContext request, string id) {
            var context = request.Session as EnvironmentContext;
            TID value;

            if(typeof(TID) == typeof(Guid)) {
                value = (TID)(object)Guid.Parse(id);
            } else if(typeof(TID) == typeof(string)) {
                value = (TID)(object)id;
            } else {
                value = (TID)Convert.ChangeType(id, typeof(TID));
            }

            var e = Get(context, value);

            if(e is Entity<Guid>) {
                context.CacheEntity(e as Entity<Guid>);
            }

            return e;
        }

        /// <seealso cref="IEntityCollection.List(CacheBehavior,CacheAccess)"/>
        public IEnumerable<TEntity> List(CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read) {
            return List(EnvironmentContext.Current, behavior, access);
        }

        /// <see cref="IRestEntityCollection.List(RestRequestContext)"/>
        IEnumerable<IRestEntity> IRestReadOnlyEntityCollection.List(RestRequestContext request) {
            var context = request.Session as EnvironmentContext;

            return List(context);
        }

        /// <see cref="IEntityCollection.Remove(IEntity)"/>
        public void Remove(TEntity entity) {
            Remove(EnvironmentContext.Current, entity);
        }

        /// <see cref="IRestEntityCollection.Remove(RestRequestContext,IRestEntity)"/>
        void IRestEntityCollection.Remove(RestRequestContext request, IRestEntity entity) {
            var context = request.Session as EnvironmentContext;

            if(entity is TEntity value) {
                Remove(context, value);

                return;
            }

            throw new RestBadRequestException();
        }

        /// <summary>
        /// Request annotations requested for an response with optionalMetadataLevel ODataMetadataLevel.Full
        /// </summary>
        /// <param name="request">Request context requesting annotations</param>
        /// <param name="type">Type of entity collection retrieved</param>
        protected virtual IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request, Type type) {
            if(request.Metadata == ODataMetadataLevel.Full) {
                var parent  = Parent;
                var context = request.Session as EnvironmentContext;
                var parallo = !((Authorization & AuthorizationType.Parent) == AuthorizationType.Parent && (parent as Entity)?.Authorized(context, "collection.read") == false);

                return new IRestAnnotation[] {
                    new RestBooleanAnnotation("rest.create", parallo && IsAuthorized(context, "collection.add")  && ( (Authorization & AuthorizationType.Self) == 0 || context.Authorized(parent, type, AuthorizationDepth - 1, "collection.add") )),
                    new RestBooleanAnnotation("rest.update", IsAuthorized(context, "collection.read") && ( (Authorization & AuthorizationType.Self) == 0 || context.Authorized(parent, type, AuthorizationDepth - 1, "collection.read") )),
                    new RestBooleanAnnotation("rest.delete", parallo && IsAuthorized(context, "collection.remove") && ( (Authorization & AuthorizationType.Self) == 0 || context.Authorized(parent, type, AuthorizationDepth - 1, "collection.remove") )),
                };
            }

            return noAnnotations;
        }

        /// <see cref="IRestEntityCollection.GetAnnotations(RestRequestContext,Type)"/>
        IEnumerable<IRestAnnotation> IRestReadOnlyEntityCollection.GetAnnotations(RestRequestContext request, Type type) {
            return GetAnnotations(request, type);
        }

        private static readonly IRestAnnotation[] noAnnotations = new IRestAnnotation[0];
    }
}
