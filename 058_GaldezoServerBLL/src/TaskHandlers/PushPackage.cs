/*
 * Queues and runs a background task that pushes a package, optionally at one of its snapshots,
 * through a push connector of a zone. Create stores the connector, package and snapshot IDs as
 * JSON settings on a task of the connector's parent zone. Execute later reads those IDs back,
 * looks each entity up again in the zone and calls the connector's Update. It then turns the
 * returned sync report into a text summary. An error severity ends the run with an exception
 * carrying that summary; any other outcome stores the summary as the task's message result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using Galdezo.Json;
using Galdezo.DAL;
using Galdezo.Cache;
using Galdezo.Server.Connector;
using Galdezo.Server.DAL;
using Galdezo.Rest;

namespace Galdezo.Server.BLL.TaskHandlers
{
	public class PushPackage : Task
	{
		public PushPackage(DAL.Task data) : base(data)
		{
		}

		/// <summary>
		/// The connector's Parent is cast with as, so a parent that is not a Zone gives null and
		/// the Tasks access throws. A null snapshot is stored as a null ID, which means the push
		/// has no snapshot.
		/// </summary>
		internal static PushPackage Create(EnvironmentContext c, ConnectorPush connector, Package package, PackageSnapshot snapshot)
		{
			return (connector.Parent as Zone).Tasks.Create<PushPackage>(c, "Pushing Package " + package.Name, new Input() { connector = connector.ID, package = package.ID, snapshot = snapshot?.ID });
		}

		[JsonObject]
		private class Input
		{
			[JsonProperty(Required = true)]
			internal Guid connector;

			[JsonProperty(Required = true)]
			internal Guid package;

			/// <summary>
			/// Not required, so tasks created without a snapshot deserialize with null here.
			/// </summary>
			[JsonProperty]
			internal Guid? snapshot;
		}

		protected override void Execute()
		{
			using (new CacheScope(CacheBehavior.Bypass, CacheAccess.ReadWrite, QueryOptions.None))
			{
				Input settings = JsonSerializer.FromString<Input>(data.Settings);

				Update(5);

				// Get the related entities.
				Zone zone = Find<Zone>();
				if (zone == null) throw new InvalidOperationException("Cannot start task outside the zone context.");

				ConnectorPush connector = zone.Connectors.Get(settings.connector) as ConnectorPush;
				if (connector == null) throw new InvalidOperationException("Associated connector does not exist.");
				// A missing connector, or one that is not a push connector, fails before the
				// enabled check, so each case gets its own message.
				if (!connector.Enabled) throw new InvalidOperationException("Connector is not enabled.");

				Update(10);

				StringBuilder output = new StringBuilder();

				Package package = zone.Packages.Get(settings.package) ?? throw new InvalidOperationException("Package no longer exists.");
				// A stored snapshot ID is not checked for existence here; whatever Snapshots.Get
				// returns is handed to the connector.
				PackageSnapshot snapshot = settings.snapshot != null ? package.Snapshots.Get(settings.snapshot.Value) : null;

				Update(20);

				ConnectorContext ctx = new ConnectorContext(connector);
				SyncReport result = connector.Update(ctx, package, snapshot);

				// Any other severity value adds no heading line, and only the step lines follow.
				switch (result.Severity)
				{
					case SyncSeverity.Error:
						output.AppendFormat("An error occurred while pushing {0} to the connector.\n\n", package.Name);
						break;
					case SyncSeverity.Warning:
						output.AppendFormat("A warning occurred while pushing {0} to the connector.\n\n", package.Name);
						break;
						case SyncSeverity.None:
						output.AppendFormat("No errors occurred while pushing {0} to the connector.\n\n", package.Name);
						break;
				}
				
				foreach (var step in result.Details)
				{
					// Each step becomes one line, e.g. "[Warning] Disk low. Technical details:
					// code 7.". Trailing whitespace is trimmed so that the added period follows
					// the text directly.
					if (string.IsNullOrEmpty(step.Details))
					{
						output.AppendFormat("[{0}] {1}.\n", step.Severity, step.Message.TrimEnd());
					}
					else
					{
						output.AppendFormat("[{0}] {1}. Technical details: {2}.\n", step.Severity, step.Message.TrimEnd(), step.Details.TrimEnd());
					}
				}

				output.Append("\nFor more information, please see the task log.");

				// On error the whole report becomes the exception message, and Completed is not
				// reached.
				if (result.Severity == SyncSeverity.Error)
				{
					throw new Exception(output.ToString());
				}
				
				// Set task results.
				Completed(new Dictionary<string, object> { { "message", output.ToString() } });
			}
		}
	}
}
