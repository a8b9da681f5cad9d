/*
 * Runs one pass of database cleanup steps in a fixed order with rising progress, then clears
 * scheduled-task progress and completes.
 */
using Galdezo.Json;
using Galdezo.Server.BLL;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL.TaskHandlers
{
    public class OptimizeDB : Task
    {
        public OptimizeDB(Galdezo.Server.DAL.Task data)
            : base(data)
        {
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
                Workspaces.Clean(365);
                Update(10);
                PackageSnapshots.Clean();
                Update(15);
                Packages.CleanPersonal();
                Update(20);
                WorkspaceItems.Clean();
                Update(25);
                // At most 11 passes of Entities.Clean, stopping at the first pass that returns 0.
                // Progress goes from 45 at x = 5 to 95 at x = 15.
                for (int x = 5; x <= 15; ++x)
                {
                    if (Entities.Clean() == 0)
                    {
                        break;
                    }
                    Update(20 + (5 * x));
                }

                break;
            }
            try
            {
                // Errors here are swallowed, so Completed is still reached.
                ScheduledTasks.ClearProgress();
            }
            catch { }

            Completed();
        }
    }
}
