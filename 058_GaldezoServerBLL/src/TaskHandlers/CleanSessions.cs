/*
 * Task that removes sessions based on an age in hours, 4 by default. It is scoped to the zone
 * found for the task, or to all sessions through CleanAll when none is found.
 */
using Galdezo.DAL;
using Galdezo.Json;


namespace Galdezo.Server.BLL.TaskHandlers
{
  public class CleanSessions : Task
  {
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    private class Input
    {
      [JsonProperty(Required = true)]
      internal int hours = 4;
    }

    public CleanSessions(global::Galdezo.Server.DAL.Task data)
      : base(data)
    { }

    protected override void Execute()
    {
      Input input = JsonSerializer.FromString<Input>(data.Settings);

      Update(5); // 5% Task start .. complete

      Zone zone = this.Find<Zone>();
      // Hours here, unlike the day-based cleanups, are handed straight to Clean or CleanAll.
      if (zone == null)
        Sessions.CleanAll(input.hours);
      else
        zone.Sessions.Clean(input.hours);

      Completed();
    }
  }
}
