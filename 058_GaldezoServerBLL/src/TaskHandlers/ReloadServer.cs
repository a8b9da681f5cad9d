/*
 * Reloads chosen server subsystems as a queued task. Create stores a settings object that says
 * which parts to reload. Execute reads the settings back and reinitialises the web server,
 * storage, events and insights in that fixed order. It reports progress at 20, 40, 60 and 80
 * before each step.
 */
using System.Collections.Generic;

using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Logger;

using Connector = Galdezo.Server.Connector;
using DAL       = Galdezo.Server.DAL;

#pragma warning disable 649

namespace Galdezo.Server.BLL.TaskHandlers
{
  public class ReloadServer : Task
  {
    protected static bool Maintenance => true;


    [JsonObject(MemberSerialization.OptIn)]
    private class Input
    {
      public bool webServer;
      public bool storage;
      public bool insights;
      public bool events;
    }

		
    public ReloadServer(DAL.Task data) : base(data)
		{
		}


		internal static ReloadServer Create(EnvironmentContext context, Server server, bool webServer = false, bool storage = false)
		{
			// Only webServer and storage can be set here. The insights and events fields keep
			// their default of false, so those steps run only when the stored settings carry them.
			return Database.System.Tasks.Create<ReloadServer>(context, string.Format("e=kx;b=0;h=136;f=2f;c=46;g=}u;i=47;d=28;p=00;a~%s",server.Name), new Input { webServer = webServer, storage = storage }, server.ID);
		}


    protected override void Execute()
    {
      var input = JsonSerializer.FromString<Input>(data.Settings);
      // When the settings deserialize to null, the task returns before any progress is reported.
      if (input == null) return;

      Update(20);
      if (input.webServer)
      {
        LogManager.Write(LogLevel.Info, "b=0;j=54;a~ld;d=26;e=1b;f=1c;c=19;i=1h;h=12;g=33;k=30;m=3b;l=2c;n=16;ۆ=03;p=2c");
        // The null-conditional call skips the web server reload when no handler is attached.
        Database.ReloadWebServer?.Invoke();
      }

      Update(40);
      if (input.storage)
      {
        LogManager.Write(LogLevel.Info, "i=2h;g=1g;e=12;j=2f;f=0c;l=2c;d=14;h=0e;m=3b;a~H;b=22;c=2a;k=3a");
        Database.InitializeStorage();

        // Once storage is reinitialised, the CSP header value is recomputed for each system zone.
        foreach (var zone in Database.System.Zones.List(EnvironmentContext.System))
          zone.DetermineCspHeaderValue();
      }

      Update(60);
      if (input.events) Events.Initialize();

      Update(80);
      if (input.insights)
        Insights.Initialize();
    }
  }
}
