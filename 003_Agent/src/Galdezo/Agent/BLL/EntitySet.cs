/*
 * Abstract base for a REST-exposed collection of entities keyed by TID under a parent entity.
 * Derived classes supply Get and List for an explicit EnvironmentContextToken. The convenience
 * overloads fill in EnvironmentContextToken.Current, while the explicit REST interface members
 * take the token from the request session. Adding is refused unless a derived class overrides Add,
 * and creating from a stream is always refused.
 */
using System.Collections.Generic;

namespace Galdezo.Agent.BLL
{
  using System;
  using Galdezo.Rest;

  [RestResource(Name = "Galdezo.Agent.BLL.EntitySet")]
  public abstract class EntitySet<TID, TEntity> : IRestEntitySet<TID, TEntity>, IRestEntitySet, IRestReadOnlyEntityCollection where TEntity : Entity<TID>
  {
    public abstract Entity Parent { get; }

    #region Get

    public abstract TEntity Get(EnvironmentContextToken context, TID id, Galdezo.Cache.CacheBehavior behavior = Galdezo.Cache.CacheBehavior.Default, Galdezo.Cache.CacheAccess access = Galdezo.Cache.CacheAccess.Default);

    #endregion

    #region List

    public abstract IEnumerable<TEntity> List(EnvironmentContextToken context, Galdezo.Cache.CacheBehavior behavior = Galdezo.Cache.CacheBehavior.Default, Galdezo.Cache.CacheAccess access = Galdezo.Cache.CacheAccess.Default);

    #endregion

    /// <summary>
    /// Flags read by GetAnnotations; setting the Parent flag makes the parent's own "create" check
    /// part of the Create annotation.
    /// </summary>
    protected virtual AuthorizationType Authorization => AuthorizationType.Self;

    #region Authentication / Authorization

    /// <summary>
    /// By default every action is permitted; derived sets narrow this by action name.
    /// </summary>
    protected virtual bool IsAuthorized(EnvironmentContextToken environment, string action)
    {
      return true;
    }

    private static readonly IRestAnnotation[] emptyAnnotations = Array.Empty<IRestAnnotation>();

    protected virtual IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request, Type type)
    {
      if (request.Metadata == ODataMetadataLevel.Full)
      {
        Entity entity = Parent;
        EnvironmentContextToken session = request.Session as EnvironmentContextToken;

        // The conditional operator binds loosest, so the parent is asked only when the Parent flag
        // is set and a parent exists. For example, with the default Self value this is true, and
        // the Create annotation depends only on IsAuthorized.
        bool createAuthorized = (Authorization & AuthorizationType.Parent) == AuthorizationType.Parent && entity != null ? entity.Authorized(session, "create") : true;

        return new IRestAnnotation[]
        {
          new Galdezo.Rest.Annotations.RestBooleanAnnotation("Galdezo.Rest.Create.Authorized", createAuthorized && IsAuthorized(session, "Create")),
          new Galdezo.Rest.Annotations.RestBooleanAnnotation("Galdezo.Rest.Read.Authorized", IsAuthorized(session, "Get"))
        };
      }
      // Below Full metadata no annotations are emitted, and one shared empty array is returned.
      return emptyAnnotations;
    }

    IEnumerable<IRestAnnotation> IRestReadOnlyEntityCollection.GetAnnotations(RestRequestContext request, Type type)
    {
      return GetAnnotations(request, type);
    }

    #endregion

    public T Find<T>() where T : Entity
    {
      Entity entity = Parent;
      if (entity == null)
        return null;

      Type entity_type = entity.GetType();
      // The parent itself is returned when its runtime type is T or derives from T; otherwise the
      // search continues through the parent's own Find.
      if (entity_type == typeof(T) || entity_type.IsSubclassOf(typeof(T)))
        return entity as T;

      return entity.Find<T>();
    }

    #region Add

    public void Add(TEntity entity)
    {
      Add(EnvironmentContextToken.Current, entity);
    }

    public virtual void Add(EnvironmentContextToken context, TEntity entity)
    {
      throw new NotSupportedException();
    }

    IRestEntity IRestEntitySet.Add(RestRequestContext request, IRestEntity entity)
    {
      // The as cast yields null when the session is not an EnvironmentContextToken, and that null
      // is passed on to Add.
      EnvironmentContextToken context = request.Session as EnvironmentContextToken;

      if (entity is TEntity instance)
      {
        Add(context, instance);
      }
      else
      {
        // An entity of another type is rejected as a bad request before Add is reached.
        throw new RestBadRequestException();
      }
      return instance;
    }

    IRestEntity IRestEntitySet.Create(RestRequestContext request, System.IO.Stream stream)
    {
      throw new NotSupportedException();
    }

    #endregion

    #region Get

    public TEntity Get(TID id, Galdezo.Cache.CacheBehavior behavior = Galdezo.Cache.CacheBehavior.Default, Galdezo.Cache.CacheAccess access = Galdezo.Cache.CacheAccess.Default)
    {
      return Get(EnvironmentContextToken.Current, id, behavior, access);
    }

    IRestEntity IRestReadOnlyEntityCollection.Get(RestRequestContext request, string id)
    {
      EnvironmentContextToken context = request.Session as EnvironmentContextToken;

      TID typedId;

      // The string key is converted according to TID. Guid.Parse throws on malformed text, strings
      // pass through unchanged, and other types go through Convert.ChangeType, so "42" becomes 42
      // when TID is int.
      if (typeof(TID) == typeof(Guid))
      {
        typedId = (TID)(object)Guid.Parse(id);
      }
      else if (typeof(TID) == typeof(string))
      {
        typedId = (TID)(object)id;
      }
      else
      {
        typedId = (TID)Convert.ChangeType(id, typeof(TID));
      }
      // REST reads always use the default cache behavior and access.
      return Get(context, typedId);
    }

    #endregion

    #region List

    public IEnumerable<TEntity> List(Galdezo.Cache.CacheBehavior behavior = Galdezo.Cache.CacheBehavior.Default, Galdezo.Cache.CacheAccess access = Galdezo.Cache.CacheAccess.Default)
    {
      return List(EnvironmentContextToken.Current, behavior, access);
    }

    IEnumerable<IRestEntity> IRestReadOnlyEntityCollection.List(RestRequestContext request)
    {
      EnvironmentContextToken context = request.Session as EnvironmentContextToken;
      return List(context);
    }

    #endregion
  }
}
