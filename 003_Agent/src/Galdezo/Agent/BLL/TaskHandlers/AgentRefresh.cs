/*
 * Runs the agent's zone refresh as a task, either from the local cache or by sending a refresh
 * request to the server and applying the response. FromTask turns a queued server task into a
 * refresh. RefreshScheduler lets concurrent callers share one AgentRefresh instead of starting
 * overlapping ones. Triggers that callers attach while a refresh runs are held in a dictionary and
 * started only after Execute finishes. RefreshFromServer retries itself under a different
 * RefreshPhase for some server error codes, and falls back to the cache when the device cannot be
 * pinged or cannot authenticate.
 */
using Galdezo.Rest;
using System;
using Galdezo.Json;
using Galdezo.OAuth2;
using Galdezo.Cache;

using Galdezo.Logger;

using System.Collections.Generic;
using Galdezo.Agent.Shared;

using System.Reflection;
using Galdezo.API.ServerAgent.V1;

namespace Galdezo.Agent.BLL.TaskHandlers
{
	public sealed class AgentRefresh : Task
	{
		/// <summary>
		/// Only the two marked properties take part in deserialization, and their initializers act
		/// as the defaults when the settings JSON leaves a key out.
		/// </summary>
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		class TaskSettings
		{
			[JsonProperty(Name = "type")]
			public string Type { get; private set; } = ZoneRefreshType.FullRefresh.ToString();
			[JsonProperty(Name = "event")]
			public string Event { get; private set; } = TriggerEvent.Refresh.ToString();
		}

		/// <summary>
		/// Returns null for any task whose type is not the agent-refresh constant. Setting values
		/// that fail case-insensitive enum parsing fall back to FullRefresh and Refresh, so a bad
		/// value still produces a full refresh.
		/// </summary>
		internal static AgentRefresh FromTask(ExecuteContext context, API.ServerAgent.V1.Task task)
		{
			if (!task.Type.Equals(Shared.Constants.TaskAgentRefresh, StringComparison.OrdinalIgnoreCase))
				return null;

			var settings = JsonSerializer.FromJSON<TaskSettings>(task.Settings);

			if (!Enum.TryParse(settings.Type, true, out ZoneRefreshType type))
				type = ZoneRefreshType.FullRefresh;

			if (!Enum.TryParse(settings.Event, true, out TriggerEvent @event))
				@event = TriggerEvent.Refresh;

			var ctx = EnvironmentContextToken.Get(context);

			return ctx.Zone.Refresh(ctx, type, @event);
		}

		/// <summary>
		/// Coalesces refresh requests so callers join a refresh that is still running or finished
		/// very recently rather than starting another.
		/// </summary>
		internal sealed class RefreshScheduler
		{
			/// <summary>
			/// The most recent refresh handed out. It is read and replaced only under _lock, so the
			/// decision to reuse or start is atomic across threads.
			/// </summary>
			private AgentRefresh _refresh;
			private readonly object _lock = new();

			internal AgentRefresh RequestRefresh(
			EnvironmentContextToken context,
			ZoneRefreshType type,
			TriggerEvent @event = TriggerEvent.Refresh,
			bool deferred = false,
			bool trigger = false
			)
			{
				var zone = context.Zone;
				if (zone == null)
					return null;

				// A zone never contacted, or a workspace never refreshed, has nothing usable in
				// cache, so cache-only and no-op requests are upgraded to TryFullRefresh. A null
				// workspace makes that half of the test false, so only the zone check applies.
				if (zone.ContactedAt == DateTime.MinValue ||
					context.Workspace?.LastRefreshedAt == DateTime.MinValue)
					type = type switch
					{
						ZoneRefreshType.None => ZoneRefreshType.TryFullRefresh,
						ZoneRefreshType.LocalRefresh or ZoneRefreshType.ForceLocalRefresh => ZoneRefreshType.TryFullRefresh,
						_ => type
					};

				// The Force variants are reduced to their plain type plus this flag, which only
				// disables reuse of a recently completed refresh.
				var force = false;

				if (type == ZoneRefreshType.ForceLocalRefresh)
				{
					type = ZoneRefreshType.LocalRefresh;
					force = true;
				}
				else if (type == ZoneRefreshType.ForceFullRefresh)
				{
					type = ZoneRefreshType.FullRefresh;
					force = true;
				}

				var executeContext = new ExecuteContext(context, null, null, false, ExecuteContextStage.Production, null, TriggerEvent.None);

				AgentRefresh refresh;
				lock (_lock)
				{
					refresh = _refresh;
					if (refresh is not null)
					{
						// A running or finished local refresh is dropped when the new type
						// compares greater in the enum's order. Otherwise an unfinished refresh is
						// joined. A successful one is also reused when it completed at most 2
						// seconds ago and the request is not forced: completing at 10:00:00 and
						// asking at 10:00:01.5 gives 1.5 s, so it is reused. Anything else is
						// replaced.
						if (refresh.RefreshType == ZoneRefreshType.LocalRefresh && type > refresh.RefreshType)
							refresh = null;
						else if (!refresh.IsDone)
							;
						else if (!force && refresh.State == TaskState.Success && (DateTime.UtcNow - refresh.CompletedAt.Value).TotalSeconds <= 2)
							;
						else
							refresh = null;
					}

					if (refresh is null)
					{
						_refresh = refresh = new(executeContext, type);
						zone.Tasks.Start(refresh);
					}
				}

				// The trigger is first attached to the refresh so it runs after it. GetTrigger
				// returns null once that refresh's Execute has finished, and then a standalone
				// trigger is started at once.
				AgentTrigger agentTrigger = null;
				if(@event != TriggerEvent.None)
				{
					agentTrigger = refresh?.GetTrigger(@event);
					if (agentTrigger is null)
					{
						agentTrigger = new(executeContext, @event, true);
						zone.Tasks.Start(agentTrigger);
					}
				}

				// Waits only after the lock is released, so other callers are not blocked while
				// this one waits.
				if (deferred)
					refresh.WaitForCompletion();

				if (trigger)
					agentTrigger?.WaitForCompletion();

				return refresh;
			}
		}

		private readonly ZoneRefreshType _type;
		/// <summary>
		/// Null after Execute's finally block runs, which marks the refresh as no longer accepting
		/// triggers. Guarded by _lock.
		/// </summary>
		private Dictionary<TriggerEvent, AgentTrigger> _triggers = new(1);
		private readonly object _lock = new();

		/// <summary>
		/// Returns the existing trigger for the event, or creates one without starting it. Execute
		/// starts each stored trigger when it finishes. One trigger is kept per event, so repeated
		/// requests for the same event share it.
		/// </summary>
		internal AgentTrigger GetTrigger(TriggerEvent @event)
		{
			lock (_lock)
			{
				if (_triggers is null)
					return null;

				if (_triggers.TryGetValue(@event, out var trigger))
					return trigger;

				_triggers[@event] = trigger = new(Context, @event, true);
				return trigger;
			}
		}

		internal ZoneRefreshType RefreshType => _type;

		public AgentRefresh(ExecuteContext context, ZoneRefreshType type) : base(context, null)
		{
			_type = type;
			Context.Progress.Action = Config.Locale.AgentRefreshText;
		}
		/// <summary>
		/// None does nothing, LocalRefresh reads only the cache, and every other type tries the
		/// server and falls back to the cache on an exception. The finally block runs even when the
		/// cache path throws.
		/// </summary>
		protected override Dictionary<string, object> Execute()
		{
			var context = EnvironmentContextToken.Get(Context);

			try
			{
				switch (_type)
				{
					//We don't want to run this task at all.
					case ZoneRefreshType.None:
						break;
					//We're asked to do a cache only refresh.
					case ZoneRefreshType.LocalRefresh:
						this.RefreshFromCache(context);
						break;
					default:
						try
						{
							this.RefreshFromServer(context);
						}
						catch (Exception ex)
						{
							// A failure during TryFullRefresh is logged at Debug rather than Error
							// before the cache fallback.
							LogManager.Write(_type == ZoneRefreshType.TryFullRefresh ? LogLevel.Debug : LogLevel.Error, Config.Locale.AgentRefreshFailedUsingCache, ex);
							this.RefreshFromCache(context);
						}
						break;
				}
			}
			finally
			{
				// The dictionary is taken and the field cleared under the lock, so no trigger can
				// be added after this snapshot and then never started.
				var triggers = _triggers;
				lock (_lock)
				{
					_triggers = null;
				}
				if (triggers.Count == 0)
				{
					LogManager.Write(LogLevel.Debug, Config.Locale.AgentRefreshNoTriggers);
				}
				else
				{
					LogManager.Write(LogLevel.Debug, Config.Locale.AgentRefreshStartDefered);
					foreach (var pair in triggers)
					{
						context.Zone.Tasks.Start(pair.Value, false);
					}
					LogManager.Write(LogLevel.Debug, Config.Locale.AgentRefreshStartedDefered);
				}
			}
			return null;
		}
		/// <summary>
		/// Each step is skipped when its workspace or zone is null, so this can run with a partial
		/// context.
		/// </summary>
		private void RefreshFromCache(EnvironmentContextToken context)
		{
			var ts = DateTime.UtcNow;
			LogManager.Write(LogLevel.Info, Config.Locale.AgentPrecacheOnly);
			var zone_ = context.Zone;
			var workspace_ = context.Workspace;
			if (workspace_ != null)
				workspace_.Items.RefreshItems(context);
			if (zone_ != null)
				zone_.Deployments.UpdateAllEnabled(context);
			LogManager.Write(LogLevel.Info, $"Cache Redownload Complete! ({DateTime.UtcNow - ts})");
		}
		/// <summary>
		/// Selects how RefreshFromServer behaves on a retry: Reregister forces registration info
		/// into the request, and Fallback is passed to BuildRegistrationInfo and stops further
		/// retries on the registration- and login-required codes.
		/// </summary>
		private enum RefreshPhase
		{
			Initial,
			Reregister,
			Fallback
		}
		private void RefreshFromServer(EnvironmentContextToken context, RefreshPhase flags = RefreshPhase.Initial)
		{
			var zone = context.Zone;
			var ts = DateTime.UtcNow;
			if (zone.Ping(false) != PingResult.Success)
			{
				LogManager.Write(LogLevel.Info, Config.Locale.AgentRefreshFailedToAuthenticateDeviceUsingCache);
				this.RefreshFromCache(context);
				return;
			}
			LogManager.Write(LogLevel.Info, Config.Locale.AgentRefreshDeviceIdentityResolved);
			// Counts as a user login only when the web session holds a workspace access token that
			// is not the default workspace token.
			bool agentSystemLogin = (context.WebSession?.Token is AccessTokenWorkspace) && context.WebSession?.Token is not DefaultWorkspaceToken;
			if ((!zone.AgentAuthenticated) && !agentSystemLogin)
			{
				// With no agent authentication and no user login, a refresh that needs a user
				// (User registration or the Fallback phase) cannot succeed, so the cache is used
				// instead.
				if (Config.Configuration.Agent.Registration.Type == Config.RegistrationType.User || flags == RefreshPhase.Fallback)
				{
					LogManager.Write(LogLevel.Warning, Config.Locale.AgentRefreshAgentNotAuthenticatedStdRegistration);
					this.RefreshFromCache(context);
					return;
				}
			}
			var request = new Galdezo.API.ServerAgent.V1.RefreshRequest()
			{
				Type = AgentType.Zone,
				Version = Assembly.GetEntryAssembly().GetName().Version,
				Flags = RefreshFlags.Static | RefreshFlags.DynamicInfo | RefreshFlags.VolatileInfo | RefreshFlags.Workspace | RefreshFlags.Resources | RefreshFlags.Policies | RefreshFlags.Packages | RefreshFlags.Events | RefreshFlags.PackagesExtended | RefreshFlags.ResourcesExtended |RefreshFlags.ExecutionRestrictions
			};
			if (zone.ID != Guid.Empty)
			{
				request.Zone = new()
				{
					ID = zone.ID,
				};
			}
			if (zone.Device != Guid.Empty)
			{
				request.Device = new()
				{
					ID = zone.Device,
				};
				// Package deltas are sent only when a device ID exists.
				request.Device.Packages.AddRange(zone.PackageSet.GetDeltas());
			}
			if (agentSystemLogin)
			{
				request.User = new()
				{
					Token = new()
					{
						TokenType = "Bearer",
						AccessToken = context.WebSession.Token.ToString()
					},
					PlatformSession = context.UserSession?.ID,
					PlatformUserName = context.UserSession?.Name,
					PlatformLanguage = context.UserSession?.Language,
					RemoteAddress = context.UserSession?.GetClientAddress()?.ToString()
				};
				if (context.Workspace != null)
				{
					foreach (var credential in context.Workspace.Credentials.ExportTemplateCacheCredentials(context))
						request.User.Credentials.Add(credential);
				}
				// Workspace-level data is requested only when a user token and credentials are
				// being sent.
				request.Flags |= RefreshFlags.WorkspaceState | RefreshFlags.WorkspaceResources | RefreshFlags.WorkspacePackages;
				LogManager.Write(LogLevel.Debug, Config.Locale.AgentRefreshAuthenticateByDevice);
			}
			else
			{
				LogManager.Write(LogLevel.Debug, Config.Locale.AgentRefreshAuthenticateByUser);
			}
			if (Agent.DeploymentMode != DeploymentMode.Disabled)
			{
				request.Flags |= RefreshFlags.DeploymentState;
			}
			request.Flags |= RefreshFlags.Failures | RefreshFlags.FailuresHistory;
			request.Inventory = Galdezo.Agent.BLL.Inventory.Get(CacheBehavior.Fresh);
			// Registration is attached when the zone was never contacted, holds no device token,
			// or is being re-registered. A User registration with no user section stops here with
			// no server call and no cache fallback.
			if (zone.ContactedAt == DateTime.MinValue || zone.ServerPool.DeviceToken is null || flags == RefreshPhase.Reregister)
			{
				request.Registration = AgentCredentials.BuildRegistrationInfo(zone, flags == RefreshPhase.Fallback);
				if (request.Registration is not null)
				{
					request.Flags |= RefreshFlags.Registration;
					if (request.Registration.Type == RefreshRequest.RegistrationType.User && request.User is null)
					{
						LogManager.Write(LogLevel.Warning, Config.Locale.AgentRefreshAgentRegistrationNoUser);
						return;
					}
					else
					{
						LogManager.Write(LogLevel.Debug, $"Sending a {request.Registration.Type} registration request...");
					}
				}
			}
			// Drops the Events flag when there are no pending events to send.
			if (request.Flags.HasFlag(RefreshFlags.Events))
			{
				request.Events.AddRange(zone.EventSet.GetPendingEvents());
				if (request.Events.Count == 0)
					request.Flags &= ~RefreshFlags.Events;
			}

			API.ServerAgent.V1.Zone response;

			try
			{
				response = zone.ServerPool.RefreshZone(request);
			}
			catch (Exception ex)
			{
				// Events sent in the failed request are passed to MarkSent with true before any
				// retry or rethrow.
				zone.EventSet.MarkSent(request.Events, true);
				if (ex is RestException rex)
				{
					if (rex.Code.Equals("invalid_token") && context.Primary)
					{
						context.UserHost?.Relog(true);
					}

					// AgentAuthenticated is cleared and committed before the retry, so a second
					// not_authenticated or missing_deviceid fails this test and is rethrown
					// instead of looping.
					if (rex.Code.Equals("not_authenticated") && zone.AgentAuthenticated)
					{
						zone.AgentAuthenticated = false;
						zone.Commit(EnvironmentContextToken.System);
						LogManager.Write(LogLevel.Warning, Config.Locale.AgentRefreshNotAuthenticated);

						RefreshFromServer(context, RefreshPhase.Reregister);
						return;
					}

					if (rex.Code.Equals("missing_deviceid") && zone.AgentAuthenticated)
					{
						zone.AgentAuthenticated = false;
						zone.Commit(EnvironmentContextToken.System);
						LogManager.Write(LogLevel.Warning, Config.Locale.AgentRefreshMissingDeviceID);
						if (request.Registration?.Type == RefreshRequest.RegistrationType.AgentAuthToken)
							zone.ServerPool.ClearDeviceToken();
						RefreshFromServer(context);
						return;
					}

					// The Fallback guard limits these two codes to one retry, and the error is
					// rethrown if it recurs.
					if (rex.Code.Equals("zone_requires_registration") && flags != RefreshPhase.Fallback)
					{
						LogManager.Write(LogLevel.Warning, Config.Locale.AgentRefreshRegistrationRequired);
						RefreshFromServer(context, RefreshPhase.Fallback);
						return;
					}

					if (rex.Code.Equals("zone_requires_login") && flags != RefreshPhase.Fallback)
					{
						LogManager.Write(LogLevel.Warning, Config.Locale.AgentRefreshLoginRequired);
						RefreshFromServer(context, RefreshPhase.Fallback);
						return;
					}
				}
				throw;
			}

			// A successful request that carried agent-auth registration marks the zone as
			// authenticated.
			if (!zone.AgentAuthenticated)
			{
				if (request.Registration?.AgentAuthRegistration != null)
				{
					zone.AgentAuthenticated = true;
				}
			}

			// The returned device token is stored before the response is applied.
			if (response.Device?.Token is not null)
			{
				zone.ServerPool.SetToken(
				new OAuth2Token(new Dictionary<string, object>()
				{
					["refresh_token"] = response.Device.Token.RefreshToken,
					["access_token"] = response.Device.Token.AccessToken,
					["expires_in"] = response.Device.Token.ExpiresIn,
					["token_type"] = response.Device.Token.TokenType,
					["galdezo_content_token"] = response.Device.Token.ContentToken,
				}));
				LogManager.Write(LogLevel.Debug, $"Device token updated!");
			}

			zone.ApplyRefresh(request, response);

			if (response.Packages.Count > 0)
				zone.PackageSet.ApplyUpdates(response.Packages);
			if (response.Packages3.Count > 0)
				zone.PackageSet.ApplyPackage3Updates(response.Packages3);

			zone.Deployments.UpdateAllEnabled(context);

			// The workspace changes and content download run inside an EnvironmentScope for this
			// context, and only when both the response and the context have a workspace.
			if (response.Workspace is not null && context.Workspace is not null)
			{
				using (new EnvironmentScope(context))
				{
					context.Workspace.ApplyRefresh(request.Flags, response.Workspace);
					context.Workspace.DownloadContent(new ExecuteContext(context, null, null, false, ExecuteContextStage.Production, null, TriggerEvent.None));
				}
			}

			// Agent zones push the zone configuration to every user session. With offline caching
			// enabled they also start an offline UI fetch task and precache.
			if(zone.IsAgentZone)
			{
				UserSessions.UpdateAll(new()
				{
					Configuration = Config.Configuration.Zone
				});
				if(Config.Configuration.Zone.Cache.Offline)
				{
					zone.Tasks.Start(new OfflineUIFetch(new(context, null, null, false, ExecuteContextStage.Production, null, TriggerEvent.None), zone));
					zone.Precache(context, false, true);
				}
			}

			LogManager.Write(LogLevel.Info, $"Refresh complete! {DateTime.UtcNow - ts}");
		}
	}
}
