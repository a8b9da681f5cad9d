/*
 * Exposes the filter collections of one parent entity, building business objects from DAL rows
 * through a static cache that every instance shares. Reads go from the DAL lookup to the cache,
 * which calls Create for a row, and then to an authorization check. Load and the static Get skip
 * the parent filter, and the static Get also skips authorization.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    public class FilterCollections : EntitySet<Guid, FilterCollection>
    {
        private readonly Guid _parentId;

        static internal FilterCollections Instance(Guid id)
        {
            return Singleton<Guid, FilterCollections>.Instance(id, _id => new FilterCollections(_id));
        }


        /// <summary>
        /// The parent is fetched again on every access, using the elevated form of the current
        /// context; with no current context, null is passed instead.
        /// </summary>
        protected override IEntity Parent => Entities.Get(EnvironmentContext.Current?.Elevated, _parentId);


        private FilterCollections(Guid id)
        {
            _parentId = id;
        }


        private static FilterCollectionBase Create(Galdezo.Server.DAL.FilterCollection filterCollection)
        {
            var entityType = filterCollection.Type;

            // The row's Type picks a class from _types by index: 0 builds a FilterCollection, 1
            // builds a FilterCollectionEntity, and 2 or more falls through to a plain
            // FilterCollectionBase.
            if (entityType < _types.Count)
            {
                // Any instance constructor, public or not, that takes a single DAL
                // FilterCollection is accepted; if none exists, the base object is built below.
                var constructor = _types[filterCollection.Type].GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.CreateInstance, null, new Type[] { typeof(Galdezo.Server.DAL.FilterCollection) }, null);

                try
                {
                    if (constructor != null) return (FilterCollectionBase)constructor.Invoke(new object[] { filterCollection });
                }
                catch (TargetInvocationException ex)
                {
                    // Rethrows the constructor's own exception with its original stack trace, not
                    // the reflection wrapper; the bare throw covers a wrapper with no inner
                    // exception.
                    if (ex.InnerException != null)
                        ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
            }

            return new FilterCollectionBase(filterCollection);
        }


        public override void Add(EnvironmentContext context, FilterCollection entity)
        {
            // The set assigns the parent itself, so an entity that is already tied to any parent
            // is rejected.
            if (!entity.ParentID.Equals(Guid.Empty))
                throw new ArgumentException(Properties.Resources.ParentIDMustBeEmptyForNewLocationFilter, Properties.Resources.ParentID);

            entity.ParentID = _parentId; // Parent object load happens when needed. It's not the best way to set it, but on constructor we would slow it down

            entity.Commit(context);
        }


        internal static FilterCollectionBase Load(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            if (!(_cache.Get(Galdezo.Server.DAL.FilterCollections.Get(id, behavior, access)) is FilterCollectionBase filterCollection))
                return null;

            if (!filterCollection.Authorized(context, Properties.Resources.LoadEntity))
                throw new RestAccessDeniedException();

            return filterCollection;
        }


        /// <summary>
        /// Returns null when the cached object is not a FilterCollectionEntity.
        /// </summary>
        internal static FilterCollectionEntity Get(Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            return (_cache.Get(Galdezo.Server.DAL.FilterCollections.GetEntity(id, behavior, access)) as FilterCollectionEntity);
        }


        public override FilterCollection Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            // A filter that belongs to another parent is reported as missing, not denied, and an
            // object that is not a FilterCollection also comes back null from the final cast.
            if (!(_cache.Get(Galdezo.Server.DAL.FilterCollections.Get(id, behavior, access)) is FilterCollectionBase filterCollection) ||
                !filterCollection.ParentID.Equals(_parentId))
                return null;

            if (!filterCollection.Authorized(context, Properties.Resources.LoadEntity))
                throw new RestAccessDeniedException();

            return filterCollection as FilterCollection;
        }


        public override IEnumerable<FilterCollection> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            // Lazy: the DAL and the cache are queried only when enumeration starts, and
            // unauthorized items are skipped silently.
            using (var enumerator = _cache.List(Galdezo.Server.DAL.FilterCollections.List(_parentId, behavior, access)).GetEnumerator())
            {
                while (enumerator.MoveNext())
                    if (enumerator.Current.Authorized(context, Properties.Resources.LoadEntity))
                        yield return enumerator.Current as FilterCollection;
            }
        }


        private static readonly List<Type> _types = new List<Type>() { typeof(FilterCollection), typeof(FilterCollectionEntity) };
        private static readonly EntityCache<Guid, Galdezo.Server.DAL.FilterCollection, FilterCollectionBase> _cache = new EntityCache<Guid, Galdezo.Server.DAL.FilterCollection, FilterCollectionBase>(4 * 60 * 60, 256, Create);
    }
}
