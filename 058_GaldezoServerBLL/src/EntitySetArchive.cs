/*
 * Base for entity sets whose members can be archived. The ordinary Get and List are sealed to
 * exclude archived entities, and subclasses implement the archive-aware overloads. The REST read
 * interface picks between them from the request's "archived" query parameter.
 */
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Rest;

// ReSharper disable CheckNamespace
namespace Galdezo.Server.BLL
{

    /// <inheritdoc cref="IRestReadOnlyEntityCollection" />
    /// <inheritdoc cref="EntitySet{TID,TEntity}" />
    [RestResource(Name = "Galdezo.Server.BLL.EntitySet")]
    public abstract class EntitySetArchive<TID, TEntity> : EntitySet<TID, TEntity>, IRestReadOnlyEntityCollection
        where TEntity : Entity<TID>, IEntityArchive
    {

        #region Methods

        /// <summary>
        /// Sealed, so every caller of the ordinary overload gets archived = false.
        /// </summary>
        public sealed override TEntity Get(EnvironmentContext context, TID id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            return Get(context, id, false, behavior, access);
        }

        public abstract TEntity Get(EnvironmentContext context, TID id, bool archived, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default);

        /// <summary>
        /// Sealed for the same reason as Get, so every caller of the ordinary List gets archived =
        /// false.
        /// </summary>
        public sealed override IEnumerable<TEntity> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            return List(context, false, behavior, access);
        }
        public abstract IEnumerable<TEntity> List(EnvironmentContext context, bool archived, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default);

        #endregion

        /// <inheritdoc />
        IRestEntity IRestReadOnlyEntityCollection.Get(RestRequestContext request, string id)
        {
            var context = request.Session as EnvironmentContext;
            // Only the exact, case-sensitive string "true" selects archived entities; any other
            // value means false.
            var archived = string.Equals(request.Query["archived"], "true");
            // The string ID is converted by Parse before the lookup. A Guid-keyed result is also
            // registered in the request's context through CacheEntity, which the List path does
            // not do.
            var value = Get(context, Parse(id), archived);
            if (value is Entity<global::System.Guid> cachableEntity)
                context.CacheEntity(cachableEntity);
            return value;
        }

        /// <inheritdoc />
        IEnumerable<IRestEntity> IRestReadOnlyEntityCollection.List(RestRequestContext request)
        {
            var context = request.Session as EnvironmentContext;
            var archived = string.Equals(request.Query["archived"], "true");
            return List(context, archived);
        }

    }
}
