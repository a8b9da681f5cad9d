/*
 * Pairs an entity with a metric type and offers a counter that records values through the Insights
 * collector and reads history back through the insights DAL. Recording is buffered: Add hands the
 * value to the collector, which sums it with others and writes only on its next flush. Reads query
 * stored data directly, either as one aggregate over a time span or as a sequence of sampled
 * points that MetricDataPoint wraps for REST.
 */
using Galdezo.Common;
using Galdezo.Rest;
using Galdezo.Server.DAL;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Server.BLL
{
    public abstract class Metric
    {
        /// <summary>
        /// Built once in the constructor; it carries the key passed to both the collector and the
        /// DAL queries.
        /// </summary>
        protected readonly InsightsMetric data;

        public Guid Entity => data.Entity;
        public MetricType Type => (MetricType)data.Type;

        public abstract MetricKind Kind { get; }

        protected Metric(Guid entity, MetricType type)
        {
            this.data = new InsightsMetric()
            {
                Entity = entity,
                Type = (short)type
            };
        }
    }
    [RestResource]
    public class MetricDataPoint
    {
        [RestProperty]
        public DateTime End { get; protected set; }

        [RestProperty]
        public double Value { get; protected set; }

        internal MetricDataPoint(DateTime timestamp, double value)
        {
            this.End = timestamp;
            this.Value = value;
        }
        internal MetricDataPoint(Galdezo.Server.DAL.Insights.InsightsDataPoint point) : this(point.End, point.Value)
        {
        }
    }
    public class MetricCounter : Metric
    {
        public override MetricKind Kind => MetricKind.Counter;

        public MetricCounter(Guid entity, MetricType type) : base(entity, type)
        {
        }

        #region -- Instances --

        public static MetricCounter Instance(Guid entity, MetricType metric)
        {
            // The counter comes from Singleton keyed by the same MetricKey the collector uses; the
            // lambda builds a new counter when one is required.
            return Singleton<Insights.MetricKey, MetricCounter>.Instance(new Insights.MetricKey(entity, metric), active => new MetricCounter(entity, metric));
        }
        #endregion
        #region -- Functions --

        public void Increment()
        {
            Add(1);
        }
        public void Add(double value)
        {
            // Effective only while the collector is enabled; otherwise the value is discarded.
            Insights.MetricCollector.metricOccurred(data.Entity, (MetricType)data.Type, value);
        }

        public static void Increment(Guid entity, MetricType metric)
        {
            Instance(entity, metric).Add(1);
        }

        public static void Add(Guid entity, MetricType metric, double value)
        {
            Instance(entity, metric).Add(value);
        }

        public double Aggregate(MetricAggregation aggregation, TimeSpan range)
        {
            // The span ends at the current UTC time, so a one-hour range covers the last hour.
            return Aggregate(aggregation, DateTime.UtcNow - range, DateTime.UtcNow);
        }
        public double Aggregate(MetricAggregation aggregation, DateTime start, DateTime end)
        {
            // The aggregation enum is cast by value into the DAL's enum, so the numeric values of
            // both must line up.
            return Galdezo.Server.DAL.Insights.Aggregate(data, (Galdezo.Server.DAL.InsightsAggregation)aggregation, start, end);
        }
        public IEnumerable<MetricDataPoint> Range(TimeSpan range, int sampleInterval, MetricAggregation aggregation)
        {
            return Range(DateTime.UtcNow - range, DateTime.UtcNow, sampleInterval, aggregation);
        }
        /// <summary>
        /// An iterator: the DAL query runs only when the result is enumerated, and again on each
        /// new enumeration.
        /// </summary>
        public IEnumerable<MetricDataPoint> Range(DateTime start, DateTime end, int sampleInterval, MetricAggregation aggregation)
        {
            foreach (var point in Galdezo.Server.DAL.Insights.Range(data, start, end, sampleInterval, (Galdezo.Server.DAL.InsightsAggregation)aggregation))
                yield return new MetricDataPoint(point);
        }
        #endregion
    }
}
