/*
 * Recomputes two scores per package from launch metrics. The scores are PopularScore and
 * TrendingScore, each in steps of 0.01 on a scale where the zone's largest sum maps to 10. For
 * each zone, or for only the one named in the settings, a first pass sums launches over three
 * trailing windows per package and records the busiest package's sum in each window. A second pass
 * rescales each package's sums by how long its activity actually spanned. It then divides by those
 * maxima and commits the package. Packages that fail in the first pass get no table entry and are
 * skipped in the second.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Logger;

#pragma warning disable 649

namespace Galdezo.Server.BLL.TaskHandlers
{
  public class UpdatePackageStats : Task
  {
    public UpdatePackageStats(DAL.Task data) : base(data)
    {
    }


    /// <summary>
    /// The largest of the trending and popular windows sets how far back metrics are fetched.
    /// HISTORIC_WINDOW must stay within that range to receive points.
    /// </summary>
    static readonly TimeSpan TRENDING_WINDOW = new TimeSpan(28, 00, 00, 00); // window to examine
    static readonly TimeSpan TRENDING_MINIMUM = new TimeSpan(04, 00, 00, 00); // minimum observation required
    static readonly TimeSpan POPULAR_WINDOW = new TimeSpan(03, 00, 00, 00); // window to examine
    static readonly TimeSpan TRENDING_ELAPSED_MINIMUM = new TimeSpan(01, 00, 00, 00); // minimum time between observations required
    static readonly TimeSpan HISTORIC_WINDOW = new TimeSpan(08, 00, 00, 00);
    /// <summary>
    /// Each metric point sums two hours of launches, and "now" is rounded down to this boundary.
    /// </summary>
    static readonly TimeSpan RESOLUTION = new TimeSpan(00, 02, 00, 00); // data point precision


    [JsonObject(MemberSerialization.OptIn)]
    private class Input
    {
      [JsonProperty]
      internal Guid? zoneId;
    }


    private class Observation
    {
      public DateTime earliestTrending, latestTrending;
      public double launches;

      public DateTime earliestPopular, latestPopular;
      public double popularLaunches;

      public DateTime earliestHistoric, latestHistoric;
      public double historicLaunches;
    }


    protected override void Execute()
    {
      var input = JsonSerializer.FromString<Input>(data.Settings);

      Update(20);

      using (new CacheScope())
        foreach (var zone in Database.System.Zones.List(EnvironmentContext.System).ToArray())
        {
            // If the settings are null or carry no zoneId, every zone is processed.
            if (input?.zoneId.HasValue == true && input.zoneId.Value != zone.ID) continue;

            // The maxima start at 1 rather than 0, so the division never uses zero. It also means
            // a zone whose best sum is 0.5 gives 5, not 10.
            double maxLaunches = 1, maxPopularLaunches = 1, maxHistoricLaunches = 1;
            // Counts the packages in this zone that have any launches in the popular window. Each
            // package adds at most one, because the increment happens only while its
            // popularLaunches is still 0.
            int count = 0;

            var statsTable = new Dictionary<Guid, Observation>(128);

            // 1st pass: 
            //   - collect sums of windows
            //   - determine normalizing maximum's
            foreach (var package in zone.Packages.List(EnvironmentContext.System, CacheBehavior.Valid))
            {
                try
                {
                    var stats = new Observation();

                    var now = DateTime.UtcNow.RoundDown(RESOLUTION);

                    foreach (var point in package.Insights.Launched.Range(TRENDING_WINDOW > POPULAR_WINDOW ? TRENDING_WINDOW : POPULAR_WINDOW, (int)RESOLUTION.TotalMinutes, MetricAggregation.Sum))
                    {
                        // Zero-value points are skipped, so the earliest and latest times reflect
                        // only periods with launches.
                        if (point.Value == 0) continue;

                        var elapsed = now - point.End;

                        // The tests are inclusive. A point that ended exactly one window length
                        // before now still counts, and one point can add to all three windows.
                        if (TRENDING_WINDOW >= elapsed)
                        {
                            stats.launches += point.Value;

                            // A DateTime.MinValue value marks a window with no point yet. The
                            // first matching point sets the window start to the beginning of its
                            // two-hour bucket, and every later match moves latest forward.
                            if (stats.earliestTrending == DateTime.MinValue)
                                stats.earliestTrending = point.End - RESOLUTION;

                            stats.latestTrending = point.End;
                        }

                        if (POPULAR_WINDOW >= elapsed)
                        {
                            if (stats.popularLaunches == 0) count++;

                            stats.popularLaunches += point.Value;

                            if (stats.earliestPopular == DateTime.MinValue)
                                stats.earliestPopular = point.End - RESOLUTION;

                            stats.latestPopular = point.End;
                        }

                        if (HISTORIC_WINDOW >= elapsed)
                        {
                            stats.historicLaunches += point.Value;

                            if (stats.earliestHistoric == DateTime.MinValue)
                                stats.earliestHistoric = point.End - RESOLUTION;

                            stats.latestHistoric = point.End;
                        }
                    }

                    statsTable[package.ID] = stats;

                    if (stats.launches > maxLaunches)
                        maxLaunches = stats.launches;

                    if (stats.historicLaunches > maxHistoricLaunches)
                        maxHistoricLaunches = stats.historicLaunches;

                    if (stats.popularLaunches > maxPopularLaunches)
                        maxPopularLaunches = stats.popularLaunches;
                }
                catch (Exception ex)
                {
                    LogManager.Write(LogLevel.Error, "message=j;j=2n;m=0w;c=0r;h=0w;l=3f;var=bl;var2=d;ō=Dw;ډ=4:package.ID:ङ=A", package.ID, ex);

                }
            }

            // 2nd pass:
            //   - normalize 1st pass values
            //   - store results in respective packages
            foreach (var package in zone.Packages.List(EnvironmentContext.System, CacheBehavior.Valid, CacheAccess.ReadWrite))
            {
              // normalize observations by elapsed time:
              if (statsTable.TryGetValue(package.ID, out var stats))
              {
                // If activity spanned more than four days, the sum is scaled up to a full 28 days.
                // For example, 100 launches over 7 days become 100 × 28 / 7 = 400. Shorter spans
                // are left unscaled, so a brief burst is not multiplied. If launches are 50 and
                // maxLaunches is 200, the score is round(50 / 200 × 10, 2) = 2.5.
                if (stats.latestTrending - stats.earliestTrending > TRENDING_MINIMUM && stats.launches > 0)
                  stats.launches *= TRENDING_WINDOW.TotalSeconds / (stats.latestTrending - stats.earliestTrending).TotalSeconds;

                package.Metadata.Stats.PopularScore = (float)Math.Round((stats.launches / maxLaunches) * 10, 2);

                // TrendingScore uses the 3-day window only when at least five packages had
                // launches in it. Otherwise it falls back to the 8-day window, with the same
                // rescaling once the span passes one day.
                if (count >= 5)
                {
                  if (stats.latestPopular - stats.earliestPopular > TRENDING_ELAPSED_MINIMUM && stats.popularLaunches > 0)
                    stats.popularLaunches *= POPULAR_WINDOW.TotalSeconds / (stats.latestPopular - stats.earliestPopular).TotalSeconds;

                  package.Metadata.Stats.TrendingScore = (float)Math.Round((stats.popularLaunches / maxPopularLaunches) * 10, 2);
                }
                else
                {
                  if (stats.latestHistoric - stats.earliestHistoric > TRENDING_ELAPSED_MINIMUM && stats.historicLaunches > 0)
                    stats.historicLaunches *= HISTORIC_WINDOW.TotalSeconds / (stats.latestHistoric - stats.earliestHistoric).TotalSeconds;

                  package.Metadata.Stats.TrendingScore = (float)Math.Round((stats.historicLaunches / maxHistoricLaunches) * 10, 2);
                }

                // A commit failure is logged and the loop moves on to the next package.
                try
                {
                  package.Commit(EnvironmentContext.System);
                }
                catch (Exception ex)
                {
                    LogManager.Write(LogLevel.Error, "message=j;j=3g;m=0x;c=0s;h=0x;l=3l;var=bl;var2=u;ō=wv;ډ=>x(package.ID, ex)x;$=Dx", package.ID, ex);
                }
              }
            }
        }

      // Completed is called once, after all zones have been processed.
      Completed();
    }
  }
}
