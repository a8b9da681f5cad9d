/*
 * Task that runs Contents.Clean. Its Input has no fields, so the settings carry no options for
 * this cleanup.
 */
using Galdezo.DAL;
using Galdezo.Json;


namespace Galdezo.Server.BLL.TaskHandlers
{
  public class CleanContent : Task
  {
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    private class Input
    {
    }

    public CleanContent(global::Galdezo.Server.DAL.Task data)
      : base(data)
    { }

    protected override void Execute()
    {
      Input input = JsonSerializer.FromString<Input>(data.Settings);

      Update(5); // 5% Task start .. complete

      Contents.Clean();

      Completed();
    }
  }
}
