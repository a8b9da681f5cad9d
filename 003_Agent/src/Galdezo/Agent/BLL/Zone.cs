/*
 * Represents one zone as a stored entity and wires up its per-zone subsystems from the stored
 * record. ApplyRefresh merges a server-agent refresh response into that state, stamps ContactedAt,
 * then commits. Commit and Delete check authorization before they touch storage. A health check
 * keeps State current by pinging the server pool: TryPingInternal shares one ping task among
 * callers and throttles new contacts, and PerformContact decides state changes and offline mode
 * and sets the next timer period. For the agent zone with offline caching on, the timer keeps
 * calling Ping.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galdezo.API.ServerAgent.V1;
using Galdezo.Agent.BLL.TaskHandlers;
using Galdezo.Agent.Config;
using Galdezo.Agent.DAL;
using Galdezo.Agent.Shared;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Logger;
using Galdezo.Rest;
using ContentRef = Galdezo.Agent.Shared.ContentRef;

namespace Galdezo.Agent.BLL
{
    public class Zone : Entity<Guid, DAL.Zone>
    {
        /// <summary>
        /// Agents reporting a version below this one get ZoneServer.Supported set to false in
        /// ApplyRefresh, whatever the websocket configuration says.
        /// </summary>
        private static readonly Version MINIMUM_WEBSOCKET_REFRESH_VERSION = new Version("1.4.3929.23209");

        /// <summary>
        /// Used by Refresh only when the calling context has no workspace tracker.
        /// </summary>
        private readonly AgentRefresh.RefreshScheduler _availability = new AgentRefresh.RefreshScheduler();
        private readonly TriggerGate _status = new TriggerGate(default(ConnectionState));
        /// <summary>
        /// Guards reads and swaps of _wcTask so that concurrent callers agree on a single ping
        /// task.
        /// </summary>
        private readonly object _pingLock = new object();
        /// <summary>
        /// Created disabled in the constructor; PerformContact stops it on entry and rearms it in
        /// its finally block, and each tick calls Ping(false).
        /// </summary>
        private readonly Timer  _pingTimer;

        /// <summary>
        /// Rebuilt by ApplyRefresh whenever the server reports a different ID.
        /// </summary>
        private ZoneContext _zoneContext;
        /// <summary>
        /// Set at the start of every PerformContact in CacheTicker units; TryPingInternal compares
        /// it against a check period to decide whether a cached result is still fresh.
        /// </summary>
        private long _lastPingTicks;

        /// <summary>
        /// Reset to 0 on every state transition in PerformContact and raised only for the agent
        /// zone while Unavailable: by 1 for Unavailable results and by 2 for any other failure.
        /// Once the total passes 2 the zone goes Offline. Example: three Unavailable results in a
        /// row give 1, 2, 3, so the third one switches; two timeouts give 2, 4, so the second one
        /// switches.
        /// </summary>
        private volatile int _successiveMistakeCount;
        /// <summary>
        /// Holds the ping task that is running or finished most recently; TryPingInternal replaces
        /// it only under _pingLock.
        /// </summary>
        private Task<PingResult> _wcTask;

        protected override AuthorizationType Authorization => AuthorizationType.Self;

        [RestProperty]
        public string Uri => this.data.Uri;

        public Guid Device
        {
            get => data.Device;
            internal set => data.Device = value;
        }

        public bool AgentAuthenticated
        {
            // Both the stored flag and a present agent certificate are required, so the property
            // reads false if the certificate is missing even when the stored flag is true.
            get => data.AgentAuthenticated && AgentCredentials.HasAgentCertificate();
            internal set => data.AgentAuthenticated = value;
        }

        /// <summary>
        /// False when no agent zone is configured; otherwise the stored Uri is compared with the
        /// normalized configured value.
        /// </summary>
        internal bool IsAgentZone =>
            Configuration.Agent.Zone != null && this.data.Uri.Equals(Zones.NormalizeUri(Configuration.Agent.Zone));

        internal StringCipher SecretStore { get; private set; }

        internal ZoneStringCipher Links { get; private set; }

        /// <summary>
        /// Unknown counts as not offline, so before the first ping the zone reports online;
        /// Unavailable and Offline both count as offline.
        /// </summary>
        [RestProperty]
        public bool Offline => this.State != ZoneState.Online && this.State != ZoneState.Unknown;

        [RestProperty]
        public ZoneState State { get; private set; }
        public bool Secure { get; private set; }
        [RestProperty]
        public Contents Contents { get; private set; }
        [RestProperty]
        public Contexts Contexts { get; private set; }
        [RestProperty]
        public Variables Variables { get; private set; }
        [RestProperty]
        public ZoneSettings Settings { get; private set; }
        [RestProperty]
        public Credentials Credentials { get; private set; }
        [RestProperty]
        public Deployments Deployments { get; private set; }
        public WebSessions Sessions { get; private set; }
        public Workspaces Workspaces { get; private set; }

        internal Packages PackageSet { get; private set; }

        internal Events EventSet { get; private set; }
        [RestProperty]
        public Tasks Tasks { get; private set; }
        public Triggers Triggers { get; private set; }

        internal ServiceRoot RootService { get; private set; }

        internal Servers ServerPool { get; private set; }
        public ContentLocations ContentLocations { get; private set; }

        internal JsonWebKeyCache Keyring { get; private set; }

        public override Entity Parent => null;

        [RestProperty]
        public Workspace Workspace
        {
            get
            {
                // The current REST request's session takes precedence over the ambient token; a
                // token that belongs to another zone yields null, and the workspace is made ready
                // before it is returned.
                EnvironmentContextToken environment = RestRequestContext.Current?.Session as EnvironmentContextToken ?? EnvironmentContextToken.Current;
                if (environment?.Zone != this)
                {
                    return null;
                }
                Workspace.EnsureWorkspaceReady(environment);
                return environment.Workspace;
            }
        }

        /// <summary>
        /// MinValue means no refresh has been applied yet; SyncServers does nothing until
        /// ApplyRefresh sets this.
        /// </summary>
        public DateTime ContactedAt { get; private set; } = DateTime.MinValue;
        internal DateTime LastUpdated => this.data.UpdatedAt;

        internal TokenService Connection { get; private set; }

        internal TriggerGate Status => _status;

        internal Server ZoneServer { get; private set; }

        internal Zone(DAL.Zone data)
            : base(data)
        {
            // The timer starts disabled; only PerformContact arms it.
            _pingTimer = new Timer(HandleTimerTick, null, Timeout.Infinite, Timeout.Infinite);

            if (data.Secret == null)
            {
                // A salt is generated when the record has none, so the AesStringCipher built in
                // HandleFreshProtocol always gets a non-null secret.
                data.Secret = AesStringCipher.CreateSalt();
            }

            HandleFreshProtocol();
        }

        /// <summary>
        /// Builds every subsystem from the current record. Settings must exist before
        /// ContentLocations, because the cache content servers are read through Settings.
        /// </summary>
        private void HandleFreshProtocol()
        {
            var uri = new Uri(this.data.Uri);

            _zoneContext = new ZoneContext(this.data.ID, uri);
            Connection   = new TokenService(this);

            // Only the https scheme marks the zone Secure; any other scheme leaves it false.
            this.Secure = uri.Scheme == System.Uri.UriSchemeHttps;

            ServerPool = new Servers(this);
            Keyring = new JsonWebKeyCache(this, data.KeySet);

            Settings = new ZoneSettings(this, this.data.Settings);

            // A built-in content location on the zone's own URI with the capabilities query, using
            // content-token auth and priority 100009; it is combined with the configured cache
            // servers, and a missing setting yields an empty array.
            var preicon = new ContentLocation(
                new AgentContentServer
                {
                    auth     = AgentContentServerAuth.ContentToken,
                    uri      = new Uri(uri, "?httpd=content/zone/capabilities").ToString(),
                    priority = 100009
                });

            ContentLocations = new ContentLocations(this.data.Uri, preicon,
                this.Settings.Get(EnvironmentContextToken.System, ZoneSettings.CacheContentServers)?.Value as AgentContentServer[] ?? Array.Empty<AgentContentServer>());

            SecretStore = new AesStringCipher(this.data.Secret);
            Links = new ZoneStringCipher(this);

            Contents    = new Contents(this);
            Contexts    = new Contexts(this, this.data.Contexts);
            Variables   = new Variables(this, this.data.Variables);
            Credentials = new Credentials(this, this.data.Credentials);
            Deployments = new Deployments(this);
            Sessions    = new WebSessions(this);
            Workspaces  = new Workspaces(this);
            PackageSet  = new Packages(this);
            EventSet    = new Events(this);
            Triggers    = new Triggers(this, this.data.Triggers);
            Tasks       = new Tasks(this);
            RootService = new ServiceRoot(this);
            ZoneServer = new Server(this);
        }

        /// <summary>
        /// For any token that is not AccessTokenSystem, the resume and set-state actions are denied
        /// before the base check runs; system tokens go straight to the base rules.
        /// </summary>
        protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
        {
            if (!(environment?.Token is AccessTokenSystem))
            {
                if (action.Equals("resume") || action.Equals("set-state"))
                {
                    return false;
                }
            }

            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        /// Merges a refresh response into this zone. Contexts are always replaced and websocket
        /// support is always recomputed, while events, variables, credentials, triggers, settings
        /// and deployments are applied only when their RefreshFlags bit is set in the request.
        /// </summary>
        internal void ApplyRefresh(RefreshRequest request, API.ServerAgent.V1.Zone info)
        {
            var flags = request.Flags;
            if (!this.data.ID.Equals(info.ID))
            {
                Guid previousID = this.data.ID;
                // An empty previous ID means this is the first identification, so no warning is
                // logged and UpdateCache receives null as the old key.
                bool hadID = !previousID.Equals(Guid.Empty);
                if (hadID)
                {
                    LogManager.Write(LogLevel.Warning, $"Agent GUID changed from {this.data.ID} to {info.ID}");
                }

                this.data.ID = info.ID;
                _zoneContext = new ZoneContext(this.data.ID, new Uri(this.data.Uri));

                Zones.UpdateCache(this, hadID ? previousID : (Guid?)null);
            }

            // The device ID is copied on every refresh, whatever the flags are.
            data.Device = info.Device.ID;

            Contents.EnsureInitialized();

            if (flags.HasFlag(RefreshFlags.Events))
            {
                EventSet.MarkSent(request.Events, false);
            }

            Contexts.ReplaceContexts(info.Device.Contexts, info.Device.PrimaryContext);

            if (flags.HasFlag(RefreshFlags.Variables)) // Variables
            {
                Variables.ReplaceVariables(info.Device.Variables);
            }

            if (flags.HasFlag(RefreshFlags.Credentials))
            {
                Credentials.ReplaceCredentials(info.Device.Credentials);
            }

            if (flags.HasFlag(RefreshFlags.Triggers))
            {
                Triggers.Reload(info.Device.Triggers);
            }

            if (flags.HasFlag(RefreshFlags.Settings))
            {
                Settings.ReloadSettings(info.Device.Settings);

                // Content locations follow settings only on a settings refresh, so stale cache
                // servers remain until the next settings refresh arrives.
                ContentLocations.UpdateLocations(Settings.Get(EnvironmentContextToken.System, ZoneSettings.CacheContentServers)?.Value as AgentContentServer[] ?? Array.Empty<AgentContentServer>(), false);
            }

            // Example: an agent at exactly the minimum version, with websockets enabled in
            // configuration, gives true; any lower version gives false even when websockets are
            // enabled.
            this.ZoneServer.Supported = info.Version >= MINIMUM_WEBSOCKET_REFRESH_VERSION
                && Configuration.Zone.WebSocket.Enabled;

            LogManager.Write(LogLevel.Debug, $"Agent supports persistent websocket connections: {this.ZoneServer.Supported}");

            if (flags.HasFlag(RefreshFlags.Deployments)) // Deployments
            {
                Deployments.ReplaceAll(info.Device.Deployments);
            }

            // Stamped before the commit so that SyncServers treats the zone as contacted from here
            // on.
            ContactedAt = DateTime.UtcNow;

            Commit(EnvironmentContextToken.System);
        }

        /// <summary>
        /// Refreshes the zone
        /// </summary>
        /// <param name="type">The refresh type.</param>
        /// <param name="event">The triggering event for this activity.</param>
        /// <param name="wait">Whether to wait for the zone to refresh.</param>
        /// <returns>An agent refresh task.</returns>
        [RestOperation(Type = RestOperationKind.Action)]
        public Task Refresh(RestRequestContext request, ZoneRefreshType type = ZoneRefreshType.FullRefresh, TriggerEvent @event = TriggerEvent.Refresh, bool wait = true)
        {
            // Returns null rather than a completed task when the session is not an
            // EnvironmentContextToken, so callers must handle null.
            if (!(request?.Session is EnvironmentContextToken context))
            {
                return null;
            }

            return Refresh(context, type, @event, wait);
        }
        
        public AgentRefresh Refresh(EnvironmentContextToken context, ZoneRefreshType type, TriggerEvent @event = TriggerEvent.Refresh, bool waitForRefresh = false, bool waitForEvent = false)
        {
            // A workspace tracker, when the context has one, takes the request; otherwise the
            // zone-wide scheduler does.
            return (context.Workspace?.Tracker ?? _availability).RequestRefresh(context, type, @event, waitForRefresh, waitForEvent);
        }

        public override void Commit(EnvironmentContextToken context, DataObjectState state)
        {
            // New records need the create permission and existing ones need edit; a failed check
            // throws before anything changes.
            if (!Authorized(context, state == DataObjectState.New ? @"resource/zone/create" : @"resource/zone/edit"))
            {
                throw new RestAccessDeniedException();
            }

            // UpdatedAt is stamped before the early returns, so LastUpdated moves forward in
            // memory even when nothing is persisted.
            this.data.UpdatedAt = DateTime.UtcNow;

            // A zone with an empty ID has not yet been identified by the server, so it is not
            // stored; ApplyRefresh commits again once an ID arrives.
            if (this.data.ID.Equals(Guid.Empty))
            {
                return;
            }

            if (!Configuration.Zone.Cache.Enabled)
            {
                return;
            }

            try
            {
                if (state == DataObjectState.New)
                {
                    DAL.Zones.Add(this.data);
                }
                else
                {
                    DAL.Zones.Modify(this.data);
                }
            }
            catch (DalException ex)
            {
                // A duplicate-key failure becomes a REST duplicate error; any other DalException
                // is rethrown unchanged.
                if (ex is DalDuplicateException)
                {
                    throw new RestDuplicateResourceException("A zone with one or more conflicting properties already exists.");
                }

                throw;
            }
        }

        internal void SyncServers()
        {
            // Skipped while offline or before any refresh has been applied, because there is no
            // reachable agent to contact.
            if (Offline)
            {
                return;
            }

            if (this.ContactedAt == DateTime.MinValue)
            {
                return;
            }

            LogManager.Write(LogLevel.Info, "Initiating scheduled event based agent refreshes for zone " + Uri + "...");

            try
            {
                // Contact failures are logged as warnings and never propagate to the caller.
                ServerPool.Logout();
                LogManager.Write(LogLevel.Info, "Triggered refresh(es) for zone " + Uri + " successfully.");
            }
            catch (Exception ex)
            {
                LogManager.Write(LogLevel.Warning, "Failed to trigger agent refresh for zone " + Uri + ".", ex);
            }
        }

        internal void LogoutSessions(int userID)
        {
            Guid[] sessions = Sessions.Logout(userID);

            // Agents are contacted only when at least one local session was actually logged out; a
            // failure here is logged and not rethrown.
            if (sessions.Length > 0)
            {
                LogManager.Write(LogLevel.Info, "Session(s) were logged out for subscriber id " + userID + " on zone " + this.Uri + ".");

                try
                {
                    ServerPool.LogoutSessions(sessions);

                    LogManager.Write(LogLevel.Info, "Agent(s) for subscriber id " + userID + " on zone " + this.Uri + " has terminated session(s) successfully.");
                }
                catch (Exception ex)
                {
                    LogManager.Write(LogLevel.Warning, "Session kill for subscriber id " + userID + " on zone " + this.Uri +
                                                    " failed; agent could not be contacted, a restart on the client device is required.",
                        ex);
                }
            }
        }

        /// <summary>
        /// Gathers package snapshots from triggers and then from the workspace, keeps enabled
        /// packages (and, when offline is true, only offline-capable ones), removes duplicate
        /// content references by ID, then fetches each one, blocking per item when wait is true.
        /// </summary>
        public void Precache(EnvironmentContextToken context, bool wait = true, bool offline = true)
        {
            Dictionary<Guid, PackageSnapshot> snapshots = new Dictionary<Guid, PackageSnapshot>(128);

            ExecuteContext environment = new ExecuteContext(context, null, null, false);
            Triggers.ApplySnapshots(ref snapshots, environment);

            context.Workspace?.CollectPackages(ref snapshots, environment);

            Dictionary<Guid, ContentRef> content = new Dictionary<Guid, ContentRef>(128);
            foreach (KeyValuePair<Guid, PackageSnapshot> item in snapshots)
            {
                // Because && binds tighter than ||, a snapshot is skipped if it has no Package
                // parent, if the package is disabled, or if offline was requested and the package
                // is not offline-capable.
                if (!(item.Value.Parent is Package package) || !package.Enabled || offline && !package.Offline)
                {
                    continue;
                }

                foreach (ContentRef cont in item.Value.GetContentRefs(environment, false))
                {
                    // When several packages reference the same content ID, the last one seen wins
                    // and the content is fetched only once.
                    content[cont.ID] = cont;
                }
            }

            foreach (KeyValuePair<Guid, ContentRef> job in content)
            {
                Contents.Get(context, job.Value).EnsureFetched(environment, wait);
            }
        }

        /// <summary>
        /// Returns nothing when the zone was last updated before now minus relative. Example: with
        /// relative set to one hour and the last update two hours ago, the result is empty.
        /// Otherwise it merges workspace, package and settings references in that order, and later
        /// sources overwrite earlier ones that share an ID.
        /// </summary>
        internal IEnumerable<ContentRef> GatherContent(ExecuteContext environment, bool onlyMatching, TimeSpan relative)
        {
            Dictionary<Guid, ContentRef> refs = new Dictionary<Guid, ContentRef>(64);

            if ((DateTime.UtcNow - relative) > LastUpdated)
            {
                return Array.Empty<ContentRef>();
            }

            foreach (ContentRef entityRef in Workspaces.CollectContentRefs(environment, onlyMatching, relative))
            {
                refs[entityRef.ID] = entityRef;
            }

            foreach (ContentRef entityRef in PackageSet.GetContentRefs(environment, onlyMatching))
            {
                refs[entityRef.ID] = entityRef;
            }

            foreach (ContentRef entityRef in Settings.GetContentRefs(environment, onlyMatching))
            {
                refs[entityRef.ID] = entityRef;
            }

            return refs.Values;
        }

        public override void Delete(EnvironmentContextToken context)
        {
            if (!Authorized(context, @"resource/zone/delete"))
            {
                throw new RestAccessDeniedException();
            }

            // Refreshing is stopped before the record is removed.
            ServerPool.StopRefresh();
            DAL.Zones.Remove(this.data.ID);
        }

        internal ZoneContext GetContext()
        {
            return this._zoneContext;
        }

        /// <summary>
        /// The ping runs before the attempt check in the loop condition, so up to maximumTries + 1
        /// forced pings run with 500 ms sleeps between them. Example: attemptLimit 5 gives up to 11
        /// pings and 10 sleeps, logged as 5000 ms. A non-positive limit allows a single ping.
        /// </summary>
        internal bool WaitUntilOnline(int attemptLimit)
        {
            LogManager.Write(LogLevel.Debug, "Zone checking for validity...");

            int maximumTries = attemptLimit * 2;

            int attempted = 0;
            PingResult result;
            while ((result = this.Ping(true)) != PingResult.Success && attempted < maximumTries)
            {
                attempted++;

                LogManager.Write(LogLevel.Debug, $"Ping attempt {attempted} of {maximumTries} to check validtiy...");

                Thread.Sleep(500);
            }

            LogManager.Write(LogLevel.Debug,
                $"Validity check has {(result == PingResult.Success ? "successfully completed" : "totally failed")} after {attempted * 500} ms");

            return result == PingResult.Success;
        }

        /// <summary>
        /// Stops the timer, pings the server pool with 5000 passed to PingServer, applies any state
        /// transition, picks the next timer period, and rearms the timer in finally. If an
        /// exception is swallowed, the period in effect at that moment is kept and Unavailable is
        /// returned.
        /// </summary>
        private PingResult PerformContact()
        {
            var timerFire = 60000;

            lock (this._pingTimer)
            {
                this._pingTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            try
            {
                this._lastPingTicks = CacheTicker.Current;

                var result = ServerPool.PingServer(5000);

                // A transition happens when the state is Unknown or when being online no longer
                // matches the ping outcome. Example: Online followed by a Timeout enters this
                // block and moves to Unavailable; Unavailable followed by another Timeout does
                // not.
                if (State == ZoneState.Unknown || (State == ZoneState.Online) != (result == PingResult.Success))
                {
                    switch (result)
                    {
                        case PingResult.Success:
                            LogManager.Write(LogLevel.Info, "Agent for zone " + this.Uri + " is available, restoring connection...");
                            break;
                        case PingResult.Timeout:
                            LogManager.Write(LogLevel.Warning, "Agent for zone " + this.Uri + " timed out!");
                            break;
                        case PingResult.Unidentified:
                            LogManager.Write(LogLevel.Error, "Agent for zone " + this.Uri + " gave an unknown response!");
                            break;
                        default:
                            LogManager.Write(LogLevel.Warning, "Agent for zone " + this.Uri + " is down or unreachable!");
                            break;
                    }

                    Interlocked.Exchange(ref this._successiveMistakeCount, 0);

                    if (State == ZoneState.Unknown)
                    {
                        // A first failure from Unknown goes straight to Offline without calling
                        // SetOfflineMode(true).
                        State = result == PingResult.Success ? ZoneState.Online : ZoneState.Offline;
                    }
                    else if (result == PingResult.Success)
                    {
                        State = ZoneState.Online;

                        LogManager.Write(LogLevel.Debug, "Agent is back and a connection is established, allowing clients to continue to execute jobs...");

                        // Offline mode is cleared only when the zone comes back from a known
                        // state; the first success from Unknown leaves it as it is.
                        UserSessions.SetOfflineMode(false);
                    }
                    else
                    {
                        State = ZoneState.Unavailable;
                    }
                }

                if (result == PingResult.Success)
                {
                    timerFire = 60000;
                }
                // If it's local zone, enable offline mode if it's timed out or unavailable OR @ some consecutive error
                else if (this.IsAgentZone && State == ZoneState.Unavailable && Configuration.Zone.Cache.Offline && Agent.IsOfflineUIAvailable)
                {
                    // The counter is reset to 0 by the transition into Unavailable just above, so
                    // the first failure after going Unavailable counts from zero.
                    if (Interlocked.Add(ref this._successiveMistakeCount, result == PingResult.Unavailable ? 1 : 2) > 2)
                    {
                        State = ZoneState.Offline;

                        LogManager.Write(LogLevel.Info, "Agent connection determined to be unstable, switching to offline mode...");

                        UserSessions.SetOfflineMode(true);
                    }

                    // For the agent zone, timeouts and unrecognised replies retry after 120 s,
                    // Offline after 60 s, and Unavailable after 30 s to catch quick recovery.
                    if (result == PingResult.Timeout || result == PingResult.Unidentified)
                    {
                        timerFire = 120000;
                    }
                    else if (State == ZoneState.Offline)
                    {
                        timerFire = 60000;
                    }
                    else
                    {
                        timerFire = 30000;
                    }
                }
                // For non local zones, treat anything other than unavailable (which might be locked configuration)
                // to be a timeout by background workload and not actual real offline status as on the local zone
                else if (result == PingResult.Timeout || result == PingResult.Unidentified)
                {
                    timerFire = 120000; // 120 seconds
                }
                else
                {
                    timerFire = 60000;
                }

                return result;
            }
            catch
            {
            }
            finally
            {
                // Always ensure there is a scheduled timer with failsafe in case of incidents happening
                if (this.IsAgentZone && Configuration.Zone.Cache.Offline)
                {
                    // The timer is rearmed only for the agent zone with offline caching on; for
                    // other zones it stays stopped after the first contact, so pings come only
                    // from callers.
                    lock (this._pingTimer)
                    {
                        this._pingTimer.Change(timerFire, timerFire);
                    }
                }
            }

            // Reached only when the try block threw and the empty catch swallowed the exception.
            return PingResult.Unavailable;
        }

        internal PingResult Ping(bool returnTaskResult = false)
        {
            // The argument doubles as the force flag, and this call always waits for a result.
            return TryPingInternal(returnTaskResult, true);
        }

        /// <summary>
        /// Triggers the agent for refresh or to contact the agent to see if zone is Online or Offline
        /// </summary>
        public void TriggerPing(bool force = false)
        {
            // Fire-and-forget: the result is discarded and the call returns Unknown at once.
            TryPingInternal(force, false);
        }

        /// <summary>
        /// Under the lock, creates a task when there is none, reuses a finished task's result while
        /// it is still fresh unless force is set, and otherwise shares the running task. Only the
        /// caller that created the task starts it, which locked records. Freshness is 10 s after
        /// Success, 60 s after Timeout or Unidentified, and 20 s otherwise. Example: an unforced
        /// call 4 s after a Success returns the cached Success without contacting anyone.
        /// </summary>
        private PingResult TryPingInternal(bool force, bool waitForResponse)
        {
            Task<PingResult> target;
            bool locked = false;
            lock (this._pingLock)
            {
                if (this._wcTask == null)
                {
                    locked = true;
                    this._wcTask = new Task<PingResult>(PerformContact);
                }
                else if (this._wcTask.IsCompleted)
                {
                    PingResult result = this._wcTask.Result;

                    int checkPeriod;
                    if (result == PingResult.Success)
                    {
                        checkPeriod = 10000;
                    }
                    else if (result == PingResult.Timeout || result == PingResult.Unidentified)
                    {
                        checkPeriod = 60000;
                    }
                    else
                    {
                        checkPeriod = 20000;
                    }

                    if (!force && !CacheTicker.HasElapsed(this._lastPingTicks, checkPeriod))
                    {
                        return this._wcTask.Result;
                    }

                    locked = true;
                    this._wcTask = new Task<PingResult>(PerformContact);
                }

                target = this._wcTask;
            }

            if (!waitForResponse)
            {
                if (locked)
                {
                    target.Start();
                }

                // Unknown here only means the result has not been awaited; it is also returned
                // when another caller's task is still running.
                return PingResult.Unknown;
            }

            try
            {
                if (locked)
                {
                    // The creating caller runs the ping on its own thread; callers that joined an
                    // existing task block in Wait, and any exception from either path is reported
                    // as Unavailable.
                    target.RunSynchronously();
                }

                target.Wait();
            }
            catch
            {
                return PingResult.Unavailable;
            }

            return target.Result;
        }

        private void HandleTimerTick(object state)
        {
            // Timer ticks are not forced, so a tick inside the freshness window returns the cached
            // result without contacting the server pool.
            Ping(false);
        }
    }
}
