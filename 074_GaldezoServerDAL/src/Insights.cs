/*
 * Wraps the stored procedures and functions of the Insights schema on SQL Server. AddBulk sends a
 * batch of samples as a table-valued parameter, Aggregate and Range read a total or a time series
 * for one metric, and Rollup, Clean and CleanMetrics run maintenance procedures. Every call goes
 * through Database, using options from CacheScope and the shared Connection. SampleSizes is shared
 * static state that must be assigned before Range, Rollup or Clean, because they index into it and
 * into the factor array derived from it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Galdezo.Server.DAL
{
    using Galdezo.DAL;
    using Cache;

    using Common;

    public static class Insights
    {
        static readonly string Schema = "Insights";

        static readonly string sp_AddData = Schema + ".sp_AddData";
        static readonly string sp_Rollup5Minutes = Schema + ".sp_Rollup5Minutes";
        static readonly string sp_Rollup1Hour = Schema + ".sp_Rollup1Hour";
        static readonly string sp_Rollup1Day = Schema + ".sp_Rollup1Day";
        static readonly string sp_CleanMetrics = Schema + ".sp_CleanMetrics";
        static readonly string sp_CleanX = Schema + ".sp_Clean{0}";

        /// <summary>
        /// Rollup indexes this array by table number minus one; the empty first entry is never
        /// reached because Rollup rejects table values below 2.
        /// </summary>
        static readonly string[] StoredProcedureNamesRollup =
        {
            "",
            sp_Rollup5Minutes,
            sp_Rollup1Hour,
            sp_Rollup1Day
        };

        /// <summary>
        /// These resolve to Insights.sp_Clean1 through Insights.sp_Clean4, and Clean indexes them
        /// by table number minus one.
        /// </summary>
        static readonly string[] StoredProcedureNamesClean =
        {
            string.Format(sp_CleanX, 1),
            string.Format(sp_CleanX, 2),
            string.Format(sp_CleanX, 3),
            string.Format(sp_CleanX, 4)
        };

        static readonly string fn_Aggr_Date = Schema + ".fn_Aggr_Date";
        static readonly string fn_Aggr_Date_Sample_Total = fn_Aggr_Date + "_Sample_Total";

        /// <summary>
        /// Indexed by the integer value of InsightsAggregation; a null entry means there is no
        /// function for that aggregation, so Aggregate only queries indexes 1 and 4.
        /// </summary>
        static readonly string[] StoredProcedureNamesAggregatesDate =
        {
            null,
            fn_Aggr_Date,
            null,
            null,
            fn_Aggr_Date_Sample_Total
        };

        static readonly string fn_Data = Schema + ".fn_Data";

        static DatabaseConnection dataStore;

        /// <summary>
        /// Reads fall back to Database.Default while no connection is set, and assigning null
        /// restores that fallback.
        /// </summary>
        public static DatabaseConnection Connection
        {
            get { return dataStore ?? Database.Default; }
            set { dataStore = value; }
        }

        static int[] sampleSizes = new int[0];

        public static int[] SampleSizes
        {
            get { return sampleSizes; }
            // Stores the array as given and derives a factor for each level by integer division of
            // each size by the previous one, e.g. {1, 5, 60, 1440} gives factors {0, 5, 12, 24}; a
            // null array throws, and a zero in any entry but the last throws
            // DivideByZeroException.
            set
            {
                int[] sizes = new int[value.Length];

                if (value.Length > 0)
                {
                    sizes[0] = 0;

                    for (int i = 1; i < value.Length; i++)
                        sizes[i] = value[i] / value[i - 1];
                }

                sampleSizes = value;
                sampleSizesFactors = sizes;
            }
        }

        static int[] sampleSizesFactors = new int[0];

        /// <summary>
        /// Builds a structured parameter for the Insights.tt_Data table type; DataTable columns map
        /// by position, so their order and types must match the server-side type. The sequence is
        /// enumerated once here, and an empty sequence yields an empty table.
        /// </summary>
        static SqlParameter InsightsDataTVP(string name, IEnumerable<InsightsData> data)
        {
            DataTable table = new DataTable();
            table.Columns.AddRange(new[]
            {
                new DataColumn("Entity", typeof(Guid)),
                new DataColumn("Type", typeof(short)),
                new DataColumn("Value", typeof(double))
            });

            foreach (InsightsData d in data)
                table.Rows.Add(new object[]
                {
                    d.Entity,
                    d.Type,
                    d.Value
                });

            return new SqlParameter
            {
                ParameterName = name,
                SqlDbType = SqlDbType.Structured,
                TypeName = "Insights.tt_Data",
                Value = table
            };
        }

        public static void AddBulk(DateTime end, IEnumerable<InsightsData> data)
        {
            QueryOptions options;
            CacheScope.Process(out options);

            Database.Execute(sp_AddData, options | QueryOptions.None, Connection, new[]
            {
                new SqlParameter("@End", end),
                InsightsDataTVP("@Data", data)
            });
        }

        public static double Aggregate(InsightsMetric metric, InsightsAggregation aggregation, DateTime start, DateTime end, CacheBehavior behavior = CacheBehavior.Default)
        {
            InsightsAggregation sampleSizeIndex = aggregation;

            int index = (int)sampleSizeIndex;
            // Out-of-range or unsupported aggregations return 0 without touching CacheScope or the
            // database.
            if (index < 0 || index >= StoredProcedureNamesAggregatesDate.Length || StoredProcedureNamesAggregatesDate[index] == null)
                return 0;

            QueryOptions options;
            CacheScope.Process(ref behavior, out options);

            double value = Database.ExecuteScalar<double>(StoredProcedureNamesAggregatesDate[index], options | QueryOptions.ReadOnly | (behavior >= CacheBehavior.Stale ? QueryOptions.None : QueryOptions.None), Connection, new[]
            {
                new SqlParameter("@Entity", metric.Entity),
                new SqlParameter("@Type", metric.Type),
                new SqlParameter("@Start", start.ToUniversalTime()),
                new SqlParameter("@End", end.ToUniversalTime()),
            });

            return value;
        }

        public class InsightsDataPoint
        {
            public DateTime End { get; set; }
            public double Value { get; set; }
        }

        /// <summary>
        /// Because this is an iterator, nothing runs, including the query and the read of
        /// sampleSizes, until enumeration starts, and the reader is disposed when enumeration ends
        /// or is abandoned. Missing intervals are filled with zero-valued points, so callers get an
        /// unbroken series.
        /// </summary>
        public static IEnumerable<InsightsDataPoint> Range(InsightsMetric metric, DateTime start, DateTime end, int sampleInterval, InsightsAggregation aggregation = InsightsAggregation.Sum, CacheBehavior behavior = CacheBehavior.Default)
        {
            TimeSpan interval = TimeSpan.FromMinutes(sampleInterval);

            start = start.ToUniversalTime().RoundDown(interval);
            end = end.ToUniversalTime().RoundDown(interval);

            // Clamps end to sampleSizes[0] minutes before now, rounded to the interval; this
            // throws IndexOutOfRangeException if SampleSizes is still empty.
            DateTime latest = DateTime.UtcNow.AddMinutes(-sampleSizes[0]).RoundDown(interval);
            end = end > latest ? latest : end;

            QueryOptions options;
            CacheScope.Process(ref behavior, out options);

            using (SqlDataReader reader = Database.Query(fn_Data, QueryHint.Default, options | QueryOptions.ReadOnly | (behavior >= CacheBehavior.Stale ? QueryOptions.None : QueryOptions.None), Connection, new[]
            {
                    new SqlParameter("@Entity", metric.Entity),
                    new SqlParameter("@Type", metric.Type),
                    new SqlParameter("@Start", start),
                    new SqlParameter("@End", end),
                    new SqlParameter("@Aggr", (byte)aggregation),
                    new SqlParameter("@SampleInterval", sampleInterval)
            }))
            {
                DateTime date = start;

                InsightsDataPoint data = null;

                while (reader.Read())
                {
                    data = new InsightsDataPoint
                    {
                        End = reader.GetDateTimeUtc(0),
                        Value = reader.GetDouble(1)
                    };

                    // Emits a zero point for each skipped interval. With a 5-minute interval, date
                    // at 10:05 and a row ending at 10:20, points at 10:10 and 10:15 are yielded
                    // before the row, while a row exactly one interval ahead gets no filler.
                    while ((data.End - date).TotalMinutes > sampleInterval)
                    {
                        yield return new InsightsDataPoint
                        {
                            End = date += TimeSpan.FromMinutes(sampleInterval),
                            Value = 0
                        };
                    }

                    date = data.End;
                    yield return data;
                }

                // Pads after the last row, or from start if no rows came back, up to end; with
                // date at 10:20 and end at 10:30, points at 10:25 and 10:30 follow.
                while (end > date)
                    yield return new InsightsDataPoint
                    {
                        End = date += TimeSpan.FromMinutes(sampleInterval),
                        Value = 0
                    };
            }
        }

        public static int Rollup(int table)
        {
            // Accepts table 2 through 4: table 2 runs sp_Rollup5Minutes with sampleSizes[1] and
            // its factor, and table 4 runs sp_Rollup1Day. sampleSizes needs at least table
            // entries, or the indexing below throws.
            if (table < 2 || table > StoredProcedureNamesRollup.Length)
                return 0;

            QueryOptions options;
            CacheScope.Process(out options);

            int rows = Database.Execute(StoredProcedureNamesRollup[table - 1], options | QueryOptions.None, 1800, Connection, new[]
            {
                new SqlParameter("@SampleSize", sampleSizes[table - 1]),
                new SqlParameter("@SampleSizeFactor", sampleSizesFactors[table - 1]),
            });

            return rows;
        }

        public static int Clean(int table, int hours)
        {
            // Accepts table 1 through 4, mapping to sp_Clean1 through sp_Clean4 with
            // sampleSizes[table - 1] as @SampleSize and hours as @Age; SampleSizes must hold at
            // least table entries.
            if (table < 1 || table > StoredProcedureNamesClean.Length)
                return 0;

            QueryOptions options;
            CacheScope.Process(out options);

            int rows = Database.Execute(StoredProcedureNamesClean[table - 1], options | QueryOptions.None, 1800, Connection, new[]
            {
                new SqlParameter("@SampleSize", sampleSizes[table - 1]),
                new SqlParameter("@Age", hours),
            });

            return rows;
        }

        public static int CleanMetrics()
        {
            QueryOptions options;
            CacheScope.Process(out options);

            // Passes an empty parameter array because sp_CleanMetrics takes no arguments.
            int rows = Database.Execute(sp_CleanMetrics, options | QueryOptions.None, 1800, Connection, new SqlParameter[0]);

            return rows;
        }
    }
}
