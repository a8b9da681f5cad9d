/*
 * Task that removes devices based on an age in days, 120 by default. It works on the zone found
 * for this task, or on all devices through CleanAll when no zone is found.
 */
using Galdezo.DAL;
using Galdezo.Json;


namespace Galdezo.Server.BLL.TaskHandlers
{
  public class CleanDevices : Task
  {
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    private class Input
    {
      [JsonProperty(Required=true)]
      internal int days = 120;
    }

    public CleanDevices(global::Galdezo.Server.DAL.Task data)
      : base(data)
    { }

    protected override void Execute()
    {
      Input input = JsonSerializer.FromString<Input>(data.Settings);

      Update(5); // 5% Task start .. complete

      Zone zone = this.Find<Zone>();
      // A null zone means the task has no zone, so the cleanup spans every zone.
      if (zone == null)
        Devices.CleanAll(input.days);
      else
        zone.Devices.Clean(input.days);

      Completed();
    }
  }
}
