/*
 * Task with two independent, opt-in cleanups: archived packages, and archived package snapshots.
 * Both are off by default and use a threshold of 720 each, while snapshot cleanup keeps at least
 * snapshotMinimumArchived snapshots, which defaults to 1.
 */
using System;
using Galdezo.DAL;
using Galdezo.Json;


namespace Galdezo.Server.BLL.TaskHandlers
{
  public class CleanPackages : Task
  {
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    private class Input
    {
      [JsonProperty]
      internal bool packageDeleteArchived = false;

      [JsonProperty]
      internal bool snapshotDeleteArchived = false;

      [JsonProperty]
      internal int packageDeleteArchivedAfter = 720;

      [JsonProperty]
      internal int snapshotDeleteArchivedAfter = 720;

      [JsonProperty]
      internal int snapshotMinimumArchived = 1;
    }

    public CleanPackages(global::Galdezo.Server.DAL.Task data)
      : base(data)
    { }

    protected override void Execute()
    {
      Input input = JsonSerializer.FromString<Input>(data.Settings);

      Update(5); // 5% Task start .. complete

      Zone zone = this.Find<Zone>();

      // Package cleanup branches between CleanAll and the zone's own packages, depending on
      // whether a zone was found.
      if (input.packageDeleteArchived)
      {
        Update(10);

        if (zone == null)
          Packages.CleanAll(input.packageDeleteArchivedAfter);
        else
          zone.Packages.Clean(input.packageDeleteArchivedAfter);
      }

      if (input.snapshotDeleteArchived)
      {
        // Progress jumps to 40 here, whether or not package cleanup ran first.
        Update(40);

        // Snapshot cleanup uses a single call and passes a null zone ID instead of branching when
        // there is no zone.
        PackageSnapshots.Clean(input.snapshotDeleteArchivedAfter, input.snapshotMinimumArchived, zone == null ? (Guid?)null : zone.ID);
      }

      Completed();
    }
  }
}
