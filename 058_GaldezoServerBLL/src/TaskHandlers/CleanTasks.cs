/*
 * Task that removes tasks older than a number of days, 30 by default. The cleanup covers the zone
 * found for this task, or all tasks through CleanAll when no zone is found.
 */
using Galdezo.DAL;
using Galdezo.Json;


namespace Galdezo.Server.BLL.TaskHandlers
{
  public class CleanTasks : Task
  {
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    private class Input
    {
      [JsonProperty(Required = true)]
      internal int days = 30;
    }

    public CleanTasks(global::Galdezo.Server.DAL.Task data)
      : base(data)
    { }

    protected override void Execute()
    {
      Input input = JsonSerializer.FromString<Input>(data.Settings);

      Update(5); // 5% Task start .. complete

      Zone zone = this.Find<Zone>();

      // With no zone, every zone's tasks are cleaned, not only those of the zone this task belongs
      // to.
      if (zone == null)
        Tasks.CleanAll(input.days);
      else
        zone.Tasks.Clean(input.days);

      Completed();
    }
  }
}
