/*
 * Presents one named metric of a Guid-identified entity as a read-only REST entity whose ID is the
 * metric name. The parent entity is resolved from its type and ID each time it is needed, and
 * authorization is delegated to that parent. GetMetric samples the wrapped metric over a time
 * range when it is a counter.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    /// <inheritdoc cref="Entity{TID}" />
    [SuppressMessage("ReSharper", "CheckNamespace")]
    public class EntityInsight : Entity<string>
    {

        #region Attributes

        private readonly Guid entity;
        private readonly string name;
        private readonly EntityType entityType;
        private readonly Metric metric;

        #endregion

        #region Properties

        /// <inheritdoc />
        public override string ID => name;

        [RestProperty]
        public MetricKind Kind => metric.Kind;

        /// <inheritdoc />
        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

        /// <inheritdoc />
        public override IEntity Parent => Entities.Get(EnvironmentContext.Current?.Elevated, entityType, entity, global::Galdezo.Cache.CacheBehavior.Default,
                                                       global::Galdezo.Cache.CacheAccess.Read);

        #endregion

        #region Constructors

        internal EntityInsight(EntityType entityType, Guid entity, string name, Metric metric)
        {
            this.entity = entity;
            this.name = name;
            this.entityType = entityType;
            this.metric = metric;
        }

        #endregion

        #region Methods

        /// <inheritdoc />
        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            // Any action other than "read" is refused before the parent-based check runs.
            if (!action.Equals("read"))
                return false;
            return base.IsAuthorized(environment, action);
        }

        [RestOperation(Type = RestOperationKind.Function)]
        public EntityInsightMetric GetMetric(TimeSpan range, int sampleInterval = 1, MetricAggregation aggregation = MetricAggregation.Sum)
        {
            var counter = metric as MetricCounter;
            // A metric that is not a MetricCounter yields an empty data series, not an error.
            var values = counter == null ? new MetricDataPoint[0] : counter.Range(range, sampleInterval, aggregation);
            return new EntityInsightMetric(name, sampleInterval, values);
        }

        #endregion

    }
}
