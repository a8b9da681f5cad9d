/*
 * Rolls insight samples up into coarser levels and deletes samples older than each level's
 * retention, with progress updates.
 */
using Galdezo.Json;
using Galdezo.Server.BLL;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL.TaskHandlers
{
    public class ProcessInsights : Task
    {
        public ProcessInsights(Galdezo.Server.DAL.Task data)
            : base(data)
        {
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class SampleConfiguration
        {
            public int sampleSize;
            public int storedDuration;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        private class Input
        {
        }

        protected override void Execute()
        {
            var input = JsonSerializer.FromString<Input>(data.Settings);
            // The loop body always ends in break, so it runs once.
            while (true)
            {
                Update(5);
                // Levels 2 to 4 are handled only when that many sample configurations exist. Level
                // n uses Samples[n - 1].StoredFor as its retention.
                if (Insights.Samples.Count >= 2)
                {
                    // The rollup into level 2 runs before level 1 is cleaned.
                    Galdezo.Server.DAL.Insights.Rollup(2);
                    Update(20);
                    Galdezo.Server.DAL.Insights.Clean(2, Insights.Samples[1].StoredFor);
                    Update(30);
                }
                // Level 1 is always cleaned, so at least one sample configuration must exist, or
                // Samples[0] throws.
                Galdezo.Server.DAL.Insights.Clean(1, Insights.Samples[0].StoredFor);
                Update(40);
                if (Insights.Samples.Count >= 3)
                {
                    Galdezo.Server.DAL.Insights.Rollup(3);
                    Update(50);
                    Galdezo.Server.DAL.Insights.Clean(3, Insights.Samples[2].StoredFor);
                    Update(60);
                }
                if (Insights.Samples.Count >= 4)
                {
                    Galdezo.Server.DAL.Insights.Rollup(4);
                    Update(70);
                    Galdezo.Server.DAL.Insights.Clean(4, Insights.Samples[3].StoredFor);
                    Update(80);
                }
                // Metric cleanup runs last, after all level rollups and cleans.
                Galdezo.Server.DAL.Insights.CleanMetrics();

                break;
            }

            Completed();
        }
    }
}
