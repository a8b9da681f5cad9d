/*
 * Turns the REST collection interfaces into calls on the typed abstract Get, List and Add members
 * of an entity set. Along the way it pulls the EnvironmentContext from the request session and
 * converts string IDs into TID. The parameterless overloads use EnvironmentContext.Current
 * instead. Access control defaults to Self mode with an always-true IsAuthorized, and annotations
 * default to a shared empty array.
 */
using System;
using System.Collections.Generic;
using Galdezo.Rest;

namespace Galdezo.Satellite.BLL {
  [RestResource(Name = "Galdezo.Satellite.BLL.EntitySet")]
  public abstract partial class EntitySet<TID, TEntity> : IRestEntitySet<TID, TEntity>, IRestEntitySet, IRestReadOnlyEntityCollection where TEntity : Entity<TID> {
    private static readonly IRestAnnotation[] annotations = new IRestAnnotation[0];

    public abstract Entity Parent { get; }

    public void Add(TEntity entity) {
      Add(EnvironmentContext.Current, entity);
    }

    /// <summary>
    /// The as cast yields null when the entity is not a TEntity, and that null is what Add
    /// receives. The original argument is returned, not a looked-up copy.
    /// </summary>
    IRestEntity IRestEntitySet.Add(RestRequestContext request, IRestEntity entity) {
      EnvironmentContext env = request.Session as EnvironmentContext;
      TEntity ent = entity as TEntity;
      Add(env, ent);

      return entity;
    }

    public abstract TEntity Get(EnvironmentContext context, TID id, Cache.CacheBehavior behavior = Cache.CacheBehavior.Default, Cache.CacheAccess access = Cache.CacheAccess.Read);

    public TEntity Get(TID id, Cache.CacheBehavior behavior = Cache.CacheBehavior.Default, Cache.CacheAccess access = Cache.CacheAccess.Read) {
      return Get(EnvironmentContext.Current, id, behavior, access);
    }

    /// <summary>
    /// String IDs are converted per TID. Guid uses Guid.Parse, which throws on malformed text. A
    /// string ID is passed through unchanged. Any other type goes through Convert.ChangeType, so an
    /// int set turns "42" into 42, while "abc" throws.
    /// </summary>
    IRestEntity IRestReadOnlyEntityCollection.Get(RestRequestContext request, string id) {
      EnvironmentContext env = request.Session as EnvironmentContext;
      TID itm;

      if (typeof(TID) == typeof(Guid)) {
        itm = (TID)((object)Guid.Parse(id));
      } else if (typeof(TID) == typeof(string)) {
        itm = (TID)((object)id);
      } else {
        itm = (TID)Convert.ChangeType(id, typeof(TID));
      }

      return Get(env, itm);
    }

    public abstract IEnumerable<TEntity> List(EnvironmentContext context, Cache.CacheBehavior behavior = Cache.CacheBehavior.Default, Cache.CacheAccess access = Cache.CacheAccess.Read);

    public IEnumerable<TEntity> List(Cache.CacheBehavior behavior = Cache.CacheBehavior.Default, Cache.CacheAccess access = Cache.CacheAccess.Read) {
      return List(EnvironmentContext.Current, behavior, access);
    }

    IEnumerable<IRestEntity> IRestReadOnlyEntityCollection.List(RestRequestContext request) {
      EnvironmentContext env = request.Session as EnvironmentContext;
      // Calls the typed List with default cache behavior and Read access.
      return List(env);
    }

    #region AccessControl

    protected virtual AuthorizationType Authorization {
      get {
        // Sets are judged on their own by default, unlike single entities, which default to Parent
        // mode.
        return AuthorizationType.Self;
      }
    }

    protected virtual bool IsAuthorized(EnvironmentContext environment, string action) {
      return true;
    }

    IEnumerable<IRestAnnotation> IRestReadOnlyEntityCollection.GetAnnotations(RestRequestContext request, Type type) {
      return GetAnnotations(request, type);
    }

    protected virtual IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request, Type type) {
      return EntitySet<TID, TEntity>.annotations;
    }

    #endregion
  }
}
