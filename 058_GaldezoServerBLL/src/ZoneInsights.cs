/*
 * Groups the metric counters kept for one zone: web and REST requests, inbound and outbound
 * bandwidth, and agent refreshes, all obtained from MetricCounter.Instance with the zone's id.
 */
using System;

namespace Galdezo.Server.BLL
{
    [Galdezo.Rest.RestResource]
    public class ZoneInsights : EntityInsights
    {
        /// <summary>
        /// Each counter is fetched once here, and the getter-only properties keep returning those
        /// same instances.
        /// </summary>
        public ZoneInsights(Guid entity) : base(EntityType.Zone, entity)
        {
            WebRequests = MetricCounter.Instance(entity, MetricType.WebRequests);
            RestRequests = MetricCounter.Instance(entity, MetricType.RestRequests);
            BandwidthIn = MetricCounter.Instance(entity, MetricType.BandwidthIn);
            BandwidthOut = MetricCounter.Instance(entity, MetricType.BandwidthOut);
            AgentRefresh = MetricCounter.Instance(entity, MetricType.AgentRefresh);
        }

        public MetricCounter WebRequests { get; }
        public MetricCounter RestRequests { get; }
        public MetricCounter BandwidthIn { get; }
        public MetricCounter BandwidthOut { get; }
        public MetricCounter AgentRefresh { get; }
    }
}
