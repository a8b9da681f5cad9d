/*
 * Fetches the update feed for a release channel, imports its items as system updates, and reports
 * newly found server versions, optionally installing one of them. Three GetLatest lookups are
 * taken against the highest version among the servers, both before and after Process: one by that
 * version, one also by its major.minor prefix, and one unfiltered. A lookup whose result changed
 * between the two points marks an update found in this run. When installation is allowed, a chosen
 * update is spawned as an InstallServerUpdate task for every server older than it. GetInfoMessage
 * and GetInfo build the text and dictionary parts of the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Galdezo.Json;
using Galdezo.Json.Feed;

namespace Galdezo.Server.BLL.TaskHandlers
{
	public class SyncSystemUpdates : Task
	{
		private static readonly Uri webservice = new Uri("https://updates.example/soap/v3/");

		[JsonObject]
		private class Input
		{
			[JsonProperty]
			public string channel;

			[JsonProperty]
			public bool installUpdates;
			
			[JsonProperty]
			public string installUpdatesType; // Only install Major and Minor or allow hotfixes.
			
			[JsonProperty]
			public bool installUpdatesSchema; // Allow schema updates.
			
			[JsonProperty]
			public bool maintenance;
			
			/// <summary>
			/// Passed unchanged to the spawned install task together with maintenance.
			/// </summary>
			[JsonProperty]
			public int wait;
		}

		#region Constructor

		public SyncSystemUpdates(DAL.Task data) : base(data)
		{
		}

		#endregion

		#region Main

		/// <summary>
		/// Builds the nested "update" dictionary used in the task result. Null input gives null,
		/// which leaves entries such as update_install empty.
		/// </summary>
		private static Dictionary<string, object> GetInfo(SystemUpdate update)
		{
			if (update == null) return null;

			update.GetSchemaSummary();

			Dictionary<string, object> output = new Dictionary<string, object>();
			output["update"] = new Dictionary<string, object>
			{
				["id"] = update.ID,
				["name"] = update.Name,
				["description"] = update.Description,
				["releasedAt"] = update.ReleasedAt.ToLocalTime().ToShortDateString(),
				["version"] = update.Version,
				["infoUrl"] = update.InfoUrl,
				["version_current"] = update.Minimum,
				["version_new"] = update.Version,
				["schema"] = update.Schema,
				["type"] = update.Type,
				["state"] = update.State,
				["modifiedAt"] = update.ModifiedAt?.ToLocalTime().ToShortDateString(),
			};

			return output;
		}

		/// <summary>
		/// A label, when given, prefixes the version. For example, the label "update_hotfix" and
		/// version 3.2.1 start the text with "update_hotfix version 3.2.1". The changelog and info
		/// link lines are added only when they are not blank.
		/// </summary>
		private string GetInfoMessage(SystemUpdate update, string version_label = null, bool requires_restart = false)
		{
			StringBuilder output = new StringBuilder();

			if (requires_restart)
			{
				output.AppendFormat("{0}{1}was found and will be installed after a server restart.\n", version_label != null ? version_label + " version " : "", update.Version);
			}
			else
			{
				output.AppendFormat("{0}{1} was found.\n", version_label != null ? version_label + " version " : "", update.Version);
			}
			
			output.AppendFormat("Released At: {0}", update.ReleasedAt);
			
			if (!string.IsNullOrWhiteSpace(update.Description))
			{
				output.AppendFormat("\nChangelog:\n{0}", update.Description);
			}

			if (!string.IsNullOrWhiteSpace(update.InfoUrl))
			{
				output.AppendFormat("\n{0} ", update.InfoUrl);
			}

			return output.ToString();
		}
		
		protected override void Execute()
		{
			// Missing settings fall back to defaults: no install, the stable channel and the
			// update_latest install type.
			Input settings = JsonSerializer.FromString<Input>(data.Settings) ?? new Input();
			
			System server = Database.System;
			EnvironmentContext ec = EnvironmentContext.System;

			// If an identity has initialized the task instead of automatically being ran.
			if (CreatedBy != null)
			{
				// A run with a creating identity keeps only the channel. Installation, schema
				// permission, maintenance and wait are reset to defaults, so such runs only
				// report.
				settings = new Input()
				{
					channel = settings.channel
				};
			}
			
			// Lower-casing makes the channel choice case-insensitive; for example "Beta" requests
			// beta/updates.json relative to the service root.
			string channel = settings.channel?.ToLower() ?? "stable";
			string installUpdatesType = settings.installUpdatesType?.ToLower() ?? "update_latest";

			Uri url = new Uri(webservice, channel + "/updates.json");

			Update(5);

			JsonFeed feed = JsonFeed.Load(url);
			
			Update(20);

			// The baseline is the highest version across all servers, so a version already on any
			// server never counts as newer.
			Version current = Database.System.Servers.GetHighestVersion(ec);

			// These results are taken before Process and compared with != against the same lookups
			// afterwards to find updates that are new in this run.
			SystemUpdate curr_hotfix = server.SystemUpdates.GetLatest(ec, SystemUpdateType.Server, current);
			SystemUpdate curr_latest = server.SystemUpdates.GetLatest(ec, SystemUpdateType.Server, current, current.Major + "." + current.Minor);
			SystemUpdate curr_final = server.SystemUpdates.GetLatest(ec, SystemUpdateType.Server);

			Update(30);

			server.SystemUpdates.Process(feed.Items);
			
			Update(50);

			SystemUpdate new_hotfix = server.SystemUpdates.GetLatest(ec, SystemUpdateType.Server, current);
			SystemUpdate new_latest = server.SystemUpdates.GetLatest(ec, SystemUpdateType.Server, current, current.Major + "." + current.Minor);
			SystemUpdate new_final = server.SystemUpdates.GetLatest(ec, SystemUpdateType.Server);

			SystemUpdate update_latest = null;
			
			Update(60);
			
			Dictionary<string, object> output = new Dictionary<string, object>
			{
				["channel"] = channel,
				
				["installed_update_schema"] = settings.installUpdatesSchema,
				["installed_update_type"] = installUpdatesType,
				["installed_update"] = settings.installUpdates,
				
				["update_hotfix"] = null,
				["update_latest"] = null,
				["update_final"] = null,
				["update_install"] = null,
				["message"] = null
			};

			StringBuilder message = new StringBuilder();
			
			// Only update to the latest version if required.
			if (settings.installUpdates)
			{
				// It's normal that we don't immediately install major and minor updates.
				if (curr_latest != new_latest && new_latest != null && new_latest.Version > current)
				{
					// A newly found, newer result of the major.minor lookup is chosen for install
					// whatever the install type.
					update_latest = new_latest; 
				}

				// Only install hotfixes when hotfixes are allowed and the final is just a hotfix.
				if (installUpdatesType == "update_hotfix" && curr_hotfix != new_hotfix && new_hotfix != null && new_latest != new_hotfix && new_hotfix.Version > current)
				{
					// When a major.minor update is already chosen, the hotfix replaces it only if
					// it needs no schema upgrade or schema upgrades are allowed; otherwise only a
					// warning is written.
					if (update_latest != null)
					{
						SystemUpdateSchemaSummary schema = new_hotfix.GetSchemaSummary();
						if (!settings.installUpdatesSchema && schema.Current != 1 && schema.Target > schema.Current)
						{
							message.AppendFormat("An important update requiring a schema upgrade was found ({0}). Take action as soon as possible.", new_hotfix.Version);
						}
						else
						{
							update_latest = new_hotfix;
						}
					}
					else
					{
						update_latest = new_hotfix;
					}
				}

				if (update_latest != null)
				{
					// The final candidate gets the same schema check. For example, Current 4 and
					// Target 5 with installUpdatesSchema false drops it with a warning.
					SystemUpdateSchemaSummary schema = update_latest.GetSchemaSummary();
					if (!settings.installUpdatesSchema && schema.Current != 1 && schema.Target > schema.Current)
					{
						message.AppendFormat("An important update requiring a schema upgrade was found ({0}). Take action as soon as possible.", update_latest.Version);
						update_latest = null;
					}
				}

				// Get target servers
				if (update_latest != null)
				{
					// Collects every server whose version is below the candidate; four is only the
					// list's initial capacity.
					List<Guid> machines = new List<Guid>(4);

					foreach (Server other in Database.System.Servers.List())
					{
						if (update_latest.Version > other.Version)
						{
							machines.Add(other.ID);
						}
					}

					if (machines.Count > 0)
					{
						message.Append(GetInfoMessage(update_latest, null, true));
						
						// The installation runs as a separately spawned task targeting just the
						// collected servers.
						InstallServerUpdate.Spawn(EnvironmentContext.Current, null, update_latest, machines.ToArray(), settings.maintenance, settings.wait, false, SystemUpdateAction.Install);
						message.AppendFormat("An update is available and will be installed now ({0}).", update_latest.Version);
					}
					else // Nothing to do if no servers require it.
					{
						message.AppendFormat("An update is available but not required on this environment ({0}).", update_latest.Version);
						// The candidate is cleared so the version is still reported below as
						// available rather than treated as being installed.
						update_latest = null;
					}
				}
			}
			
			Update(80);

			// Determine what information message to show, in order of descending priority.
			if (curr_latest != new_latest && new_latest != null && new_latest.Version > current && update_latest != new_latest)
			{
				// Each section is added only when its update is new in this run, newer than the
				// baseline and not the one being installed. Blank lines separate the sections.
				if (message.Length > 0) message.Append("\n\n");
				message.Append(GetInfoMessage(new_latest, "update_latest"));
				output["update_latest"] = GetInfo(new_latest);
			}

			if (curr_hotfix != new_hotfix && new_hotfix != null && new_latest != new_hotfix && new_hotfix.Version > current && update_latest != new_hotfix)
			{
				if (message.Length > 0) message.Append("\n\n");
				message.Append(GetInfoMessage(new_hotfix, "update_hotfix"));
				output["update_hotfix"] = GetInfo(new_hotfix);
			}
			
			// The unfiltered newest is reported only when it differs from both other candidates,
			// so one update is never listed twice.
			if (curr_final != new_final && new_latest != new_final && new_hotfix != new_final && new_final != null && new_final.Version > current && update_latest != new_final)
			{
				if (message.Length > 0) message.Append("\n\n");
				message.Append(GetInfoMessage(new_final));
				output["update_final"] = GetInfo(new_final);
			}

			// When no section or warning was written, Completed is not called and no result is
			// stored.
			if (message.Length > 0)
			{
				// Holds the update being installed, or null when no install was spawned.
				output["update_install"] = GetInfo(update_latest);
				
				output["message"] = string.Format("Information as of {0}", channel) + message.ToString();
				
				Completed(output);
			}
		}

		#endregion
	}
}
