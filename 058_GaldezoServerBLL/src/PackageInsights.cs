/*
 * Insights for a package entity that exposes the package's Launched counter, obtained from
 * MetricCounter.Instance with the package ID.
 */
using Galdezo.Rest;
using Galdezo.Server.DAL;
using System;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class PackageInsights : EntityInsights
    {
        public MetricCounter Launched { get; }

        public PackageInsights(Guid entity)  : base(EntityType.Package, entity)
        {
            Launched = MetricCounter.Instance(entity, MetricType.Launched);
        }
    }
}
