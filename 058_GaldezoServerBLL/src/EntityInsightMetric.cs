/*
 * Immutable REST result holding a metric name, its sample interval and its data points;
 * EntityInsight.GetMetric fills SampleSize from its sampleInterval argument.
 */
using System.Collections.Generic;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class EntityInsightMetric
    {

        #region Properties

        [RestProperty]
        public string ID { get; }

        [RestProperty]
        public int SampleSize { get; }

        [RestProperty]
        public IEnumerable<MetricDataPoint> Data { get; }

        #endregion

        #region Constructors

        internal EntityInsightMetric(string id, int sampleSize, IEnumerable<MetricDataPoint> data)
        {
            ID = id;
            SampleSize = sampleSize;
            Data = data;
        }

        #endregion

    }
}
