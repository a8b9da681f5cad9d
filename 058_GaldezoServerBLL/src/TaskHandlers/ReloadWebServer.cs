/*
 * Queues a system task that reloads a web server. When the task runs, it parses its settings as
 * the empty Input object and then invokes the database's reload callback, if one is set.
 */
using Galdezo.Json;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL.TaskHandlers
{
	public class ReloadWebServer : Task
	{
		public ReloadWebServer(DAL.Task data) : base(data)
		{

		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		class Input
		{
		}


		internal static ReloadWebServer Create(EnvironmentContext c, Server d)
		{
			return Database.System.Tasks.Create<ReloadWebServer>(c, $"Reload web server {d.Name}", new Input(), d.ID);
		}

		protected override void Execute()
		{
			JsonSerializer.FromString<Input>(data.Settings);
			Database.ReloadWebServer?.Invoke();
		}
	}
}
