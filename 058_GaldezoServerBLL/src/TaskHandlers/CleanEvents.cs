/*
 * Task that removes events older than a number of days, 30 by default. The cleanup covers the zone
 * found for the task, or every zone through CleanAll when none is found.
 */
using Galdezo.DAL;
using Galdezo.Json;


namespace Galdezo.Server.BLL.TaskHandlers
{
  public class CleanEvents : Task
  {
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    private class Input
    {
      [JsonProperty(Required = true)]
      internal int days = 30;
    }

    public CleanEvents(global::Galdezo.Server.DAL.Task data)
      : base(data)
    { }

    protected override void Execute()
    {
      Input input = JsonSerializer.FromString<Input>(data.Settings);

      Update(5); // 5% Task start .. complete

      Zone zone = this.Find<Zone>();
      // Without a zone, CleanAll is used instead of the zone's own event collection.
      if (zone == null)
        Events.CleanAll(input.days);
      else
        zone.Events.Clean(input.days);

      Completed();
    }
  }
}
