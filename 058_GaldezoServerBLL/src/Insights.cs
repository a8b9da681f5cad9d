/*
 * Loads metric sampling settings into static state and runs a timer-driven collector that sums
 * metric values per entity and metric type in memory, then periodically writes those totals in one
 * bulk call. Initialize must run first: it publishes the sample sizes, derives the flush interval
 * and timer precision from the first sample set, picks the replica connection, and starts or stops
 * the collector when the enabled setting changes. Recorded values are summed only while the
 * collector is enabled; each dispatch swaps in an empty buffer under the shared lock and stores
 * the old one with a timestamp derived from the previous flush time.
 */
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Logger;
using Galdezo.Rest;
using Galdezo.Server.DAL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CacheBehavior = Galdezo.Cache.CacheBehavior;
using Database = Galdezo.Server.BLL.Database;

namespace Galdezo.Server.BLL
{
    public class Insights
    {
        #region -- Variables --

        private static IReadOnlyList<InsightsSampleDataSet> samples;
        private static bool enabled = false;

        #endregion
        #region -- Properties --

        public static IReadOnlyList<InsightsSampleDataSet> Samples
        {
            get => samples;

            private set => samples = value;
        }

        public static bool Enabled => enabled;

        #endregion
        #region -- Functions --

        public static void Initialize()
        {
            using (new CacheScope())
            {
                Setting setting = Database.System.Settings.Get(SettingName.Insights_Samples, CacheBehavior.Default);
                var sets = setting.Value as InsightsSampleDataSet[];
                // An empty or missing configured value falls back to the setting's default;
                // sets[0] is read below, so at least one set is needed.
                if ((sets == null) || (sets.Length == 0))
                    sets = setting.Default as InsightsSampleDataSet[];

                var sampleSizes = new int[sets.Length];
                for(int i = 0; i < sets.Length; i++)
                    sampleSizes[i] = sets[i].SampleSize;

                DAL.Insights.SampleSizes = sampleSizes;
                Samples = sets;
                // The flush interval is the first set's sample size in minutes, and the timer
                // precision is 30 seconds only for a one-minute size: a size of 5 gives a 5-minute
                // interval and a 1-minute precision.
                MetricCollector.flushInterval = new TimeSpan(0, sets[0].SampleSize, 0);
                MetricCollector.flushPrecision = (sets[0].SampleSize == 1) ? new TimeSpan(0, 0, 30) : new TimeSpan(0, 1, 0);

                var replica = Database.System.Settings.GetValue<string>(SettingName.Insights_Replica);
                // With a replica name configured, the insights DAL gets its own connection using
                // the shared credential; otherwise the connection is cleared to null.
                if (!string.IsNullOrWhiteSpace(replica))
                {
                    var replicaSupport = Database.System.Settings.GetValue<bool>(SettingName.Insights_ReplicaSecondary);
                    DAL.Insights.Connection = new DatabaseConnection(replica, Galdezo.DAL.Database.Credential) { ReadOnlyReplicaSupport = replicaSupport };
                }
                else
                {
                    DAL.Insights.Connection = null;
                }

                var e = Database.System.Settings.GetValue<bool>(SettingName.Insights_Enabled);
                // Acts only when the setting differs from the current state; enabled starts false,
                // so the first call with the setting on starts the timer.
                if (e != enabled)
                {
                    if (e)
                        MetricCollector.flush();
                    else
                        MetricCollector.stop();
                }
            }
        }

        public static void Flush()
        {
            MetricCollector.forceFlush();
        }

        public static void Stop()
        {
            MetricCollector.stop();
        }

        #endregion
        #region -- Internals --

        internal static class MetricCollector
        {
            /// <summary>
            /// Defaults used until Initialize overwrites them from the first sample set.
            /// </summary>
            internal static TimeSpan flushInterval { get; set; } = new TimeSpan(0, 1, 0);
            internal static TimeSpan flushPrecision { get; set; } = new TimeSpan(0, 0, 30);

            private static readonly object metricDataSync = new object();
            /// <summary>
            /// Created stopped and one-shot (period Infinite); each dispatch reschedules it, so
            /// there is never more than one pending tick.
            /// </summary>
            private static readonly Timer flusher = new Timer(dispatchData, null, Timeout.Infinite, Timeout.Infinite);
            private static DateTime lastFlushed = DateTime.UtcNow;
            /// <summary>
            /// Replaced as a whole on each dispatch; writers only touch it inside metricDataSync.
            /// </summary>
            private static volatile Dictionary<MetricKey, double> metricData = new Dictionary<MetricKey, double>(64);

            /// <summary>
            /// Runs a dispatch on the caller's thread; it also reschedules the timer if the
            /// collector is enabled.
            /// </summary>
            internal static void forceFlush()
            {
                dispatchData(null);
            }
            internal static void flush()
            {
                lock (metricDataSync)
                {
                    var utcNow = DateTime.UtcNow;
                    lastFlushed = utcNow;
                    enabled = true;
                    // Marks the start of a new period and schedules the first tick at the next
                    // flushPrecision boundary rather than a full interval away.
                    flusher.Change((int)(utcNow.RoundUp(flushPrecision) - utcNow).TotalMilliseconds, Timeout.Infinite);
                }
            }
            internal static void stop()
            {
                lock (metricDataSync)
                {
                    flusher.Change(Timeout.Infinite, Timeout.Infinite);
                    enabled = false;
                }
            }
            private static void dispatchData(object state)
            {
                var newMetricData = new Dictionary<MetricKey, double>(64);

                var utcNow = DateTime.UtcNow;
                // The next due time is computed before taking the lock so the timer can be
                // re-armed inside it.
                int timerInterval = (int)(utcNow.RoundUp(flushPrecision) - utcNow).TotalMilliseconds;

                DateTime lastFlush;
                Dictionary<MetricKey, double> data;
                lock (metricDataSync)
                {
                    lastFlush = lastFlushed;
                    lastFlushed = utcNow;

                    // Swapping the dictionary under the lock lets recording continue into the new
                    // buffer while the old one is written without holding the lock.
                    data = metricData;
                    metricData = newMetricData;
                    // The timer is re-armed only while enabled, so a dispatch after stop leaves it
                    // stopped.
                    flusher.Change(enabled ? timerInterval : Timeout.Infinite, Timeout.Infinite);
                }

                if (data.Count == 0) // Nothing happened since last flush, save a few cycles.
                    return;

                // The stored timestamp comes from the previous flush time, not now, so totals are
                // filed under the period they were gathered in.
                var timestamp = lastFlush.RoundUp(flushInterval);
                try
                {
                    var datas = new List<InsightsData>(data.Count);
                    foreach (var sample in data)
                        datas.Add(new InsightsData(sample.Key.Entity, sample.Key.Metric, sample.Value));
                    Galdezo.Server.DAL.Insights.AddBulk(timestamp, datas);
                }
                catch (Exception e)
                {
                    // On failure the swapped-out totals are logged and dropped; they are not
                    // merged back into the buffer.
                    LogManager.Write(LogLevel.Error, e);
                }
            }
            internal static void metricOccurred(Guid entity, MetricType metric, double value)
            {
                // Values arriving while disabled are discarded, not queued.
                if (!enabled)
                    return;

                var key = new MetricKey(entity, metric);

                lock (metricDataSync)
                {
                    double current;
                    // A missing key leaves current at 0, so the first value is stored as is:
                    // adding 1 then 2.5 gives 3.5.
                    metricData.TryGetValue(key, out current);
                    metricData[key] = current + value;
                }
            }
        }
        /// <summary>
        /// Dictionary key pairing an entity with a metric type; the type is stored as a short, so
        /// equal enum values give equal keys.
        /// </summary>
        internal struct MetricKey : IEquatable<MetricKey>
        {
            public Guid Entity;
            public short Metric;

            public MetricKey(Guid entity, MetricType metric)
            {
                this.Entity = entity;
                Metric = (short)metric;
            }

            public override int GetHashCode()
            {
                // Combines both fields' hashes by multiply-and-add so keys that are Equal always
                // hash alike.
                return (unchecked(43270662 * -1521134295) + Entity.GetHashCode()) * -1521134295 + Metric.GetHashCode();
            }

            public bool Equals(MetricKey other)
            {
                return (Entity == other.Entity) && (Metric == other.Metric);
            }
        }

        #endregion
    }
}
