/*
 * Exposes agent operations over RPC for a shell client: refresh and event triggers, package
 * actions (distribute, install, launch, repair, uninstall), deployments, task progress, launcher
 * toggling, device id lookup and content upload. Each call first resolves an environment context
 * token for the caller's session through GetContext, optionally starting a user host, and then
 * acts on that token's zone. PreExecute and PostExecute bracket every RPC call, setting up a scope
 * from the session's token before it and resetting it after. Package actions all go through
 * RunAction, which resolves an id or name to a workspace item or package before creating the task.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Galdezo.Agent.Shared;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Json.Rpc;
using Galdezo.Logger;
using Configuration = Galdezo.Agent.Config.Configuration;

namespace Galdezo.Agent.BLL
{
    /// <summary>
    /// リモートプロシージャコール。
    /// </summary>
    internal sealed class AgentShellService : RpcService, IShell
    {
        /// <summary>
        /// Built with case-insensitive, compiled, culture-invariant options; RunAction reads group
        /// 1 of a match as the id and, when present, group 2 as a shortcut id.
        /// </summary>
        private static readonly Regex IdPattern = new Regex(StringDecoder.DecodeString("", 58215), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Host handle passed to UserSessions.GetOrStartUserHost whenever GetUserSession is asked
        /// to start a host.
        /// </summary>
        private ShellClient sessionHost;
        /// <summary>
        /// Supplies the SessionId used for every user session lookup and is passed when building
        /// context tokens.
        /// </summary>
        private readonly ProcessContext processContext;

        public ShellClient SessionHost
        {
            get
            {
                return sessionHost;
            }
            internal set
            {
                sessionHost = value;
            }
        }

        /// <summary>
        /// processcontext。
        /// </summary>
        /// <param name="context">
        /// The context.
        /// </param>
        public AgentShellService(ProcessContext context)
        {
            processContext = context;
        }

        /// <summary>
        /// シェルからのUserSession取得
        /// </summary>
        private UserSession GetUserSession(bool startHost, OperatingMode mode = OperatingMode.Normal)
        {
            // With startHost the session is fetched or started under a timeout of the configured
            // login timeout plus 2 seconds (a timeout of 30 gives 32 seconds); without it only an
            // existing session is looked up and the result may be null.
            UserSession userSession;
            if (startHost)
            {
                userSession = UserSessions.GetOrStartUserHost(processContext.SessionId, TimeSpan.FromSeconds((((Configuration.ConfigZone)Configuration.Agent).Login.Timeout + 2)), true, mode, SessionHost);
            }
            else
            {
                userSession = UserSessions.Get(processContext.SessionId);
            }
            return userSession;
        }

        protected override void PreExecute(string method)
        {
            base.PreExecute(method);
            // Looks up without starting a host, so a call from a session that has no user host yet
            // gets a reset scope instead.
            UserSession userSession = GetUserSession(false);
            if (userSession != null)
            {
                new EnvironmentScope(userSession.GetContextToken(processContext, true));
            }
            else
            {
                EnvironmentScope.Reset();
            }
        }

        protected override void PostExecute(string method)
        {
            // Reset runs before the base class so the scope from PreExecute does not carry over
            // into the next RPC call.
            EnvironmentScope.Reset();
            base.PostExecute(method);
        }

        /// <summary>
        /// Resolves the token for an RPC call: startHost may start a user host, fallbackToPrimary
        /// allows the primary zone's token when none is found, and mode is passed on when a host is
        /// started.
        /// </summary>
        private EnvironmentContextToken GetContext(bool startHost = false, bool fallbackToPrimary = false, OperatingMode mode = OperatingMode.Normal)
        {
            EnvironmentContextToken environmentContextToken = EnvironmentContextToken.Current;
            // If the current token's session reports any web session, that token is returned as
            // is; a null token or session gives null, which GetValueOrDefault treats as false, so
            // a fresh lookup follows.
            bool? nullable = environmentContextToken?.UserSession?.HasAnyWebSession;
            if (!nullable.GetValueOrDefault())
            {
                UserSession userSession = GetUserSession(startHost, mode);
                if (userSession != null)
                {
                    try
                    {
                        // An exception while building the token is swallowed, leaving the
                        // previously current token (possibly null) in place so the primary
                        // fallback below can still apply.
                        environmentContextToken = new EnvironmentScope(userSession.GetContextToken(processContext, true)).Context;
                    }
                    catch (Exception)
                    {
                    }
                }
                if (environmentContextToken == null && fallbackToPrimary)
                {
                    environmentContextToken = EnvironmentContextToken.Get(Zones.Primary);
                }
            }
            return environmentContextToken;
        }

        [RpcMethod]
        public void SetActiveWindowHandle(ulong handle)
        {
            // Uses the primary zone fallback; when no token or process is found the handle is
            // silently not stored.
            EnvironmentContextToken environmentContextToken = GetContext(false, true);
            if (environmentContextToken?.Process != null)
            {
                environmentContextToken.Process.WindowHandle = handle;
            }
        }

        [RpcMethod]
        public TaskProgress Refresh(bool wait = false)
        {
            EnvironmentContextToken ctx = GetContext(false, true);
            // Always asks for a full refresh tagged as a network change, whatever caused the call;
            // wait is passed on to the zone refresh.
            LogManager.Write(LogLevel.Debug, StringDecoder.DecodeString("RPC: Refresh", 58689));
            return ctx.Zone?.Refresh(ctx, ZoneRefreshType.TryFullRefresh, TriggerEvent.NetworkChange, wait, false)?.AsTaskProgress();
        }

        [RpcMethod]
        public TaskProgress Trigger(string @event = "Refresh", bool wait = false)
        {
            // Parsing ignores case; a numeric string that names no defined member still parses and
            // then lands in the default branch below.
            if (!Enum.TryParse(@event, true, out TriggerEvent result))
            {
                LogManager.Write(LogLevel.Debug, StringDecoder.DecodeString("Invalid event: ", 63115) + @event + StringDecoder.DecodeString(" / invalid", 60941));
                throw new AgentException(StringDecoder.DecodeString("Invalid event: ", 63115) + @event + StringDecoder.DecodeString(" / invalid", 60941));
            }
            LogManager.Write(LogLevel.Debug, StringDecoder.DecodeString("RPC: Trigger: ", 61417) + result + StringDecoder.DecodeString(" / invalid", 60941));
            EnvironmentContextToken environmentContextToken;
            switch (result)
            {
                // Each event chooses how its context is found: Refresh and NetworkChange use
                // existing sessions with primary fallback, UserLogin starts a host without
                // fallback, and SessionConnect starts a host in background mode without fallback.
                case TriggerEvent.Refresh:
                case TriggerEvent.NetworkChange:
                    environmentContextToken = GetContext(false, true);
                    break;

                case TriggerEvent.UserLogin:
                    environmentContextToken = GetContext(true);
                    break;

                case TriggerEvent.SessionUnlock:
                    // SessionUnlock and SessionConnect are rejected on macOS before any context is
                    // resolved.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    {
                        throw new PlatformNotSupportedException(StringDecoder.DecodeString("RPC: Trigger: ", 61417) + result + StringDecoder.DecodeString(" / unsupported platform", 58438));
                    }
                    environmentContextToken = GetContext(false, true);
                    break;

                case TriggerEvent.SessionConnect:
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    {
                        throw new PlatformNotSupportedException(StringDecoder.DecodeString("RPC: Trigger: ", 61417) + result + StringDecoder.DecodeString(" / unsupported platform", 58438));
                    }
                    environmentContextToken = GetContext(true, false, OperatingMode.Background);
                    break;

                default:
                    LogManager.Write(LogLevel.Debug, StringDecoder.DecodeString("Unknown event: ", 61608) + @event + StringDecoder.DecodeString(" / invalid", 60941));
                    throw new AgentException(StringDecoder.DecodeString("Unknown event: ", 61608) + @event + StringDecoder.DecodeString(" / invalid", 60941));
            }
            // A null result means no trigger ran for the event, which is reported to the caller as
            // an error rather than as a null progress.
            TaskProgress taskProgress = Triggers.Trigger(environmentContextToken, result, wait, true)?.AsTaskProgress();
            if (taskProgress == null)
            {
                throw new AgentException(StringDecoder.DecodeString("No triggers for event: ", 58028) + result + StringDecoder.DecodeString(" / unknown", 61632));
            }
            return taskProgress;
        }

        /// <summary>
        /// Tries the id as a GUID in the zone's package set first, then falls back to a
        /// case-insensitive name match over every package; the first name match in list order wins,
        /// and null means neither matched.
        /// </summary>
        private static Package FindPackage(EnvironmentContextToken context, Zone zone, string id)
        {
            Package package = null;
            if (Guid.TryParse(id, out Guid result))
            {
                package = zone.PackageSet.Get(result);
            }
            if (package != null)
            {
                return package;
            }
            foreach (Package item in zone.PackageSet.List())
            {
                if (id.Equals(item.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// A GUID id is accepted only if some workspace item's package or some trigger handler's
        /// entity has that ID; otherwise, and for every non-GUID id, the id is treated as a package
        /// name.
        /// </summary>
        private static Guid? FindPackageId(EnvironmentContextToken context, Zone zone, string id)
        {
            if (Guid.TryParse(id, out Guid result))
            {
                foreach (WorkspaceItem item in zone.Workspace.Items.List(context))
                {
                    EntityRef package = item.Package;
                    if (package != null && package.ID == result)
                    {
                        return result;
                    }
                }
                foreach (TriggerHandler handler in zone.Workspace.TriggerSet.AllHandlers())
                {
                    EntityRef entity = handler.Entity;
                    if (entity != null && entity.ID == result)
                    {
                        return result;
                    }
                }
            }
            return FindPackageIdByName(context, zone, id);
        }

        private static WorkspaceItem FindWorkspaceItem(EnvironmentContextToken context, Zone zone, string id, string shortcutId)
        {
            // An empty shortcut id counts as none, so the lookup key is the plain id.
            bool hasShortcut = !string.IsNullOrEmpty(shortcutId);
            // A non-GUID id is resolved by package name; if no name matches, the raw id is still
            // used as the lookup key.
            if (!Guid.TryParse(id, out Guid _))
            {
                Guid? guid = FindPackageIdByName(context, zone, id);
                if (guid.HasValue)
                {
                    id = guid.ToString();
                }
            }
            // The key combines id and shortcut id with a separator when a shortcut is given, so
            // the same package can have one workspace item per shortcut.
            WorkspaceItem workspaceItem = zone.Workspace.Items.Get(context, hasShortcut ? (id + StringDecoder.DecodeString("_", 58825) + shortcutId) : id);
            if (workspaceItem != null)
            {
                return workspaceItem;
            }
            return null;
        }

        /// <summary>
        /// Picks among workspace items whose package name matches case-insensitively: a Package
        /// source wins at once, otherwise the last Team source, otherwise the last Workspace
        /// source; for example Workspace then Team then Workspace yields the Team item.
        /// </summary>
        private static Guid? FindPackageIdByName(EnvironmentContextToken context, Zone zone, string name)
        {
            WorkspaceItem workspaceItem = null;
            foreach (WorkspaceItem item in zone.Workspace.Items.List(context))
            {
                // The package is looked up in the zone's package set by the item's package ID; an
                // item whose package is missing there yields a null name and is skipped.
                if (!string.Equals(zone.PackageSet.Get(item.Package.ID)?.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (item.Source.Type == EntityType.Package)
                {
                    return item.Package.ID;
                }
                if (item.Source.Type == EntityType.Team)
                {
                    workspaceItem = item;
                }
                else if (item.Source.Type == EntityType.Workspace && (workspaceItem == null || workspaceItem.Source.Type != EntityType.Team))
                {
                    workspaceItem = item;
                }
            }
            return workspaceItem?.Package.ID;
        }

        /// <summary>
        /// Shared path for the package RPC methods: resolves the context (starting a host, with
        /// primary fallback), rewrites the id via IdPattern, finds a workspace item or package,
        /// creates the task for the action type and optionally waits for it.
        /// </summary>
        private Task RunAction(string id, ActionSetType type, bool wait, Dictionary<string, string> variables = null, ExecuteContextStage? stage = null, string shortcutId = null)
        {
            EnvironmentContextToken environmentContextToken = GetContext(true, true);
            Zone zone = environmentContextToken?.Zone;
            if (zone == null)
            {
                throw new AgentException(StringDecoder.DecodeString("Invalid environment context", 57631));
            }
            Match match = IdPattern.Match(id);
            if (match.Success)
            {
                // The captured group replaces the caller's id; a shortcut id taken from the
                // pattern is kept only for Launch and Repair and only when the caller passed none,
                // while other actions drop any shortcut.
                id = match.Groups[1].Value;
                if (type == ActionSetType.Launch || type == ActionSetType.Repair)
                {
                    if (shortcutId == null)
                    {
                        shortcutId = ((match.Groups.Count > 2) ? match.Groups[2].Value : null);
                    }
                }
                else
                {
                    shortcutId = null;
                }
            }
            Package package = null;
            Task result;
            // Variables are wrapped only when supplied; null is passed through so the task gets no
            // variable set.
            VariableSet variableSet = (variables != null) ? new VariableSet(variables) : null;
            if (zone.Workspace != null)
            {
                // With a workspace, Launch and Repair go only through the workspace item and never
                // reach the package switch; a missing item is an error even when deployment is
                // enabled.
                if (type == ActionSetType.Launch || type == ActionSetType.Repair)
                {
                    result = (FindWorkspaceItem(environmentContextToken, zone, id, shortcutId) ?? throw new AgentException(StringDecoder.DecodeString("No packages available to ", 62594) + id + StringDecoder.DecodeString(".", 61368))).RunActionCore(environmentContextToken, type, variableSet, null, stage);
                    // Blocks until the task completes only when a task was created and the caller
                    // asked to wait.
                    if (result != null & wait)
                    {
                        result.WaitForCompletion();
                    }
                    return result;
                }
                // For other actions the id is resolved against workspace items and trigger
                // handlers, then looked up in the package set; this can still leave package null.
                Guid? guid = FindPackageId(environmentContextToken, zone, id);
                if (guid.HasValue)
                {
                    package = zone.PackageSet.Get(guid.Value);
                }
            }
            // Without deployment enabled, only a package already found above may run; with
            // deployment enabled the package set is also searched directly by GUID or name.
            if (Configuration.Agent.Deployment.Enabled || package != null)
            {
                if (package == null)
                {
                    package = FindPackage(environmentContextToken, zone, id);
                }
                if (package == null)
                {
                    throw new AgentException(StringDecoder.DecodeString("No packages available to ", 62594) + id + StringDecoder.DecodeString(".", 61368));
                }
                LogManager.Write(LogLevel.Debug, StringDecoder.DecodeString("RPC: ", 60254) + type + StringDecoder.DecodeString(" by package ", 58763) + package.ID + StringDecoder.DecodeString(".", 58951));
                // Every action defaults to the Production stage unless an override is given;
                // Launch reaches the default branch only when the zone has no workspace, and only
                // Launch and Repair receive the shortcut id.
                switch (type)
                {
                    case ActionSetType.Distribute:
                        result = package.CreateDistributeTask(new ExecuteContext(environmentContextToken, variableSet), stage ?? ExecuteContextStage.Production, false);
                        break;

                    case ActionSetType.Install:
                        result = package.CreateInstallTask(new ExecuteContext(environmentContextToken, variableSet), stage ?? ExecuteContextStage.Production, false);
                        break;

                    case ActionSetType.Repair:
                        result = package.CreateRepairTask(new ExecuteContext(environmentContextToken, variableSet), stage ?? ExecuteContextStage.Production, shortcutId, false);
                        break;

                    case ActionSetType.Uninstall:
                        result = package.CreateUninstallTask(new ExecuteContext(environmentContextToken, variableSet), stage ?? ExecuteContextStage.Production, false);
                        break;

                    default:
                        result = package.CreateLaunchTask(new ExecuteContext(environmentContextToken, variableSet), stage ?? ExecuteContextStage.Production, shortcutId, false);
                        break;
                }
                if (result != null & wait)
                {
                    result.WaitForCompletion();
                }
                return result;
            }
            // Reached when deployment is disabled and nothing resolved; the message includes the
            // shortcut id only when one is set, and it is both logged as a warning and thrown.
            string text = StringDecoder.DecodeString("No matching assigned/available package for [", 59598) + id + StringDecoder.DecodeString("]", 58480) + (string.IsNullOrEmpty(shortcutId) ? string.Empty : (StringDecoder.DecodeString(":", 57723) + shortcutId + StringDecoder.DecodeString("]", 58480))) + StringDecoder.DecodeString(".", 60501);
            LogManager.Write(LogLevel.Warning, text);
            throw new AgentException(text);
        }

        [RpcMethod]
        public TaskProgress Distribute(string id, bool wait = false, Dictionary<string, string> variables = null, ExecuteContextStage? overrideStage = null)
        {
            // The public package methods only choose the action type and map the task to progress;
            // a null task gives a null result.
            return RunAction(id, ActionSetType.Distribute, wait, variables, overrideStage)?.AsTaskProgress();
        }

        [RpcMethod]
        public TaskProgress Install(string id, bool wait = false, Dictionary<string, string> variables = null, ExecuteContextStage? overrideStage = null)
        {
            return RunAction(id, ActionSetType.Install, wait, variables, overrideStage)?.AsTaskProgress();
        }

        [RpcMethod]
        public TaskProgress Launch(string id, bool wait = false, Dictionary<string, string> variables = null, ExecuteContextStage? overrideStage = null, string shortcutId = null)
        {
            return RunAction(id, ActionSetType.Launch, wait, variables, overrideStage, shortcutId)?.AsTaskProgress();
        }

        [RpcMethod]
        public TaskProgress Repair(string id, bool wait = false, Dictionary<string, string> variables = null, ExecuteContextStage? overrideStage = null, string shortcutId = null)
        {
            return RunAction(id, ActionSetType.Repair, wait, variables, overrideStage, shortcutId)?.AsTaskProgress();
        }

        [RpcMethod]
        public TaskProgress Uninstall(string id, bool wait = false, Dictionary<string, string> variables = null, ExecuteContextStage? overrideStage = null)
        {
            return RunAction(id, ActionSetType.Uninstall, wait, variables, overrideStage)?.AsTaskProgress();
        }

        [RpcMethod]
        public ShellDeploymentInfo GetDeploymentInfo()
        {
            EnvironmentContextToken environmentContextToken = GetContext(false, true);
            Zone zone = environmentContextToken?.Zone;
            if (zone == null)
            {
                throw new AgentException(StringDecoder.DecodeString("Invalid environment context", 59449));
            }
            // Builds a snapshot of the current deployment, the configuration combining agent and
            // zone deployment settings, and the agent's deployment mode, then lists every
            // deployment in the zone.
            ShellDeploymentInfo shellDeploymentInfo = new ShellDeploymentInfo
            {
                Current = zone.Deployments.CurrentStart?.AsTaskProgress(),
                Configuration = new Configuration.ConfigDeployment(Configuration.Agent.Deployment, Configuration.Zone.Deployment),
                DeploymentMode = Agent.DeploymentMode
            };
            foreach (Deployment deployment in zone.Deployments.List())
            {
                shellDeploymentInfo.Deployments.Add(new Shared.Deployment(deployment.ID, deployment.Name, deployment.Enabled, deployment.Description));
            }
            return shellDeploymentInfo;
        }

        [RpcMethod]
        public TaskProgress StartDeployment(Guid id, bool wait = false, bool resume = false, Dictionary<string, string> variables = null)
        {
            // Checked before any context lookup, so a disabled agent refuses the call without
            // touching sessions.
            if (Agent.DeploymentMode == DeploymentMode.Disabled)
            {
                throw new AgentException(StringDecoder.DecodeString("This agent is not deployable.", 63593));
            }
            EnvironmentContextToken environmentContextToken = GetContext(false, true);
            Zone zone = environmentContextToken?.Zone;
            if (zone == null)
            {
                throw new AgentException(StringDecoder.DecodeString("Failed to create environment context.", 60712));
            }
            // In Device mode the session token is replaced by the zone-level token, so the
            // deployment runs for the device rather than for the calling user's session.
            if (Agent.DeploymentMode == DeploymentMode.Device)
            {
                environmentContextToken = EnvironmentContextToken.Get(environmentContextToken.Zone);
            }
            Deployment deployment = zone.Deployments.Get(id);
            if (deployment == null)
            {
                throw new AgentException(StringDecoder.DecodeString("Deployment id ", 60332) + id + StringDecoder.DecodeString(" does not exist.", 60984));
            }
            return deployment.StartDeployment(new ExecuteContext(environmentContextToken), (variables != null) ? new VariableSet(variables) : null, resume, wait)?.AsTaskProgress();
        }

        [RpcMethod]
        public TaskProgress GetTaskProgress(Guid id)
        {
            EnvironmentContextToken environmentContextToken = GetContext(false, true);
            Zone zone = environmentContextToken?.Zone;
            if (zone == null)
            {
                throw new AgentException(StringDecoder.DecodeString("Invalid environment context", 60653));
            }
            // Returns null when the zone has no task with that id for this context.
            return zone.Tasks.Get(environmentContextToken, id)?.AsTaskProgress();
        }

        [RpcMethod]
        public bool ToggleLauncher(bool show = true, bool startup = false)
        {
            // Starts a user host if needed, with no primary fallback; the return value tells the
            // caller whether a host was found to toggle.
            IUserHost userHost = GetContext(true)?.UserHost;
            userHost?.ToggleLauncher(show, startup);
            return userHost != null;
        }

        [RpcMethod]
        public Guid? DeviceId(bool wait = false)
        {
            Zone zone = GetContext(false, true)?.Zone;
            if (zone == null)
            {
                throw new AgentException(StringDecoder.DecodeString("Invalid environment context", 60535));
            }
            if (wait)
            {
                // Polls once a second for up to 300 attempts, about five minutes, and returns as
                // soon as the zone has a device id.
                for (int i = 0; i < 300; i++)
                {
                    if (!zone.Device.Equals(Guid.Empty))
                    {
                        return zone.Device;
                    }
                    Thread.Sleep(1000);
                }
            }
            // An empty GUID means the device is not known yet and is reported as null rather than
            // as an all-zero id.
            if (zone.Device.Equals(Guid.Empty))
            {
                return null;
            }
            return zone.Device;
        }

        /// <summary>
        /// コンテンツアップロードリクエストをバックグラウンドキューに追加
        /// </summary>
        [RpcMethod]
        public TaskProgress UploadContent(string path)
        {
            EnvironmentContextToken environmentContextToken = GetContext(false, true);
            Zone zone = environmentContextToken?.Zone;
            if (zone == null)
            {
                throw new AgentException(StringDecoder.DecodeString("Invalid environment context", 57701));
            }
            // The upload task is started on the zone's task queue and its progress is returned at
            // once without waiting for completion.
            TaskHandlers.UploadContent uploadContent = new TaskHandlers.UploadContent(new ExecuteContext(environmentContextToken), path);
            zone.Tasks.Start(uploadContent);
            return uploadContent.AsTaskProgress();
        }
    }
}
