/*
 * Abstract per-entity metric catalog. Subclasses declare public instance properties that return
 * Metric objects, and the first access to Cache turns each one into an EntityInsight keyed by a
 * lower-cased type prefix plus the converted property name. Instances are shared per subclass and
 * entity ID through Instance. Get, List and GetMetrics read only from that cache and drop entries
 * the caller may not read; only "read" is ever authorized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public abstract class EntityInsights : EntityCollection<string, EntityInsight>
    {

        #region Attributes

        private readonly Guid parent;
        private readonly EntityType entityType;

        #endregion

        #region Properties

        /// <inheritdoc />
        public override IEntity Parent => Entities.Get(EnvironmentContext.Current?.Elevated, entityType, parent, CacheBehavior.Default, CacheAccess.Read);

        /// <inheritdoc />
        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

        /// <summary>
        /// Assigned once, under cacheLock, and only read after that.
        /// </summary>
        private Dictionary<string, EntityInsight> cache;
        private readonly object cacheLock = new object();

        private IReadOnlyDictionary<string, EntityInsight> Cache
        {
            get
            {
                // Double-checked locking: once the map is built, the unlocked read skips the lock.
                // The second check inside the lock keeps two threads from both building it.
                if (cache != null)
                    return cache;

                lock (cacheLock)
                {
                    if (cache != null)
                        return cache;

                    var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
                    var result = new Dictionary<string, EntityInsight>(8);
                    foreach (var property in properties)
                    {
                        // For example, with entityType X a Metric-valued property is keyed as "x."
                        // followed by its converted name. Every public instance property getter,
                        // inherited ones included, is called here, and any that return no Metric
                        // are skipped.
                        var name = entityType.ToString().ToLower() + '.' + JsonNameConverter.DotLowerCase.Convert(property.Name);
                        if (property?.GetValue(this) is Metric metric)
                            result[name] = new EntityInsight(entityType, parent, name, metric);
                    }

                    // The dictionary is published only once it is complete, so unlocked readers
                    // never see a partial map.
                    cache = result;
                }

                return cache;
            }
        }
        #endregion

        #region Constructors

        protected EntityInsights(EntityType entityType, Guid entity)
        {
            this.entityType = entityType;
            parent = entity;
        }

        public static T Instance<T>(Guid entity)
            where T : EntityInsights
        {
            // T needs a public constructor that takes a single Guid, because
            // Activator.CreateInstance receives the ID as its only argument.
            return Singleton<Guid, T>.Instance(entity, id => Activator.CreateInstance(typeof(T), id) as T);
        }

        #endregion

        #region Methods

        /// <inheritdoc />
        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            if (!action.Equals("read"))
                return false;
            return base.IsAuthorized(environment, action);
        }

        public override EntityInsight Get(EnvironmentContext context, string id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // An unknown name returns null, while a known but unreadable insight throws.
            if (!Cache.TryGetValue(id, out EntityInsight value))
                return null;
            if (!value.Authorized(context, "read"))
                throw new RestAccessDeniedException();
            return value;
        }

        public override IEnumerable<EntityInsight> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            foreach (var entry in Cache.Values)
            {
                if (!entry.Authorized(context, "read"))
                    continue;
                yield return entry;
            }
        }

        public IEnumerable<EntityInsight> List(EnvironmentContext context, IEnumerable<string> names, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // Duplicate names collapse and unknown names are ignored; an empty list yields nothing
            // without scanning the cache.
            var entries = new HashSet<string>(names);
            if (entries.Count == 0)
                yield break;

            foreach (var entry in List(context, behavior, access))
            {
                if (!entries.Contains(entry.ID))
                    continue;
                yield return entry;
            }
        }

        [RestOperation(Type = RestOperationKind.Function)]
        public IEnumerable<EntityInsightMetric> GetMetrics(RestRequestContext request, string[] metrics, TimeSpan range, int sampleInterval = 1, MetricAggregation aggregation = MetricAggregation.Sum)
        {
            var context = request.Session as EnvironmentContext;
            // Results follow the cache's enumeration order, not the order of the requested names,
            // and there may be fewer results than requested.
            var result = new List<EntityInsightMetric>(metrics.Length);

            foreach (var insight in List(context, metrics, CacheBehavior.Valid, CacheAccess.Read))
                result.Add(insight.GetMetric(range, sampleInterval, aggregation));

            return result;
        }

        #endregion
    }
}
