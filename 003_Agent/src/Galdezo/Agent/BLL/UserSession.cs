/*
 * Keeps the agent's view of interactive user sessions: a static registry keyed by session ID,
 * guarded by a reader-writer lock, holds one UserSession per ID, each wrapping its latest
 * UserSessionData and the UserHost bound to it. Register adds or updates an entry and reports
 * whether a user host must be created or changed and how the web session changed.
 * GetOrStartUserHost launches a host when none is bound, at most once per 20 seconds per ID, then
 * polls the registry until the host registers or the wait runs out. UserSession also builds and
 * refreshes a cached web session for offline operation and resolves the remote client address;
 * Variable is a read-only name/value pair whose commits go to its parent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.Cache;
using Galdezo.Logger;
using Galdezo.Rest;
using Microsoft.Win32;

namespace Galdezo.Agent.BLL
{
    public sealed class UserSession : Entity<int>
    {
        /// <summary>
        /// Information class passed to WTSQuerySessionInformation in GetClientAddress to request
        /// the client address structure.
        /// </summary>
        private const    int                       WtsClientAddress = 14;
        private readonly object                    syncRoot = new();
        private readonly TriggerGate               gate = new(ConnectionState.Connecting);
        private          UserHost                  userHost;
        /// <summary>
        /// Replaced wholesale by UpdateData, so ID, Name, Language and Variables always reflect the
        /// latest registration.
        /// </summary>
        private          UserSessionData           data;
        /// <summary>
        /// Cached web session built by GetWebSession; it is kept apart from data.WebSession and
        /// only counts as usable while the primary zone is offline.
        /// </summary>
        private          WebSession                webSession;
        /// <summary>
        /// The property does no locking itself; WaitForWorkspaceLock is exposed so callers can
        /// synchronize reads and writes.
        /// </summary>
        private          bool                      waitForWorkspace = true;
        private readonly object                    waitForWorkspaceLock = new();
        public override  int                       ID                  => data.Context.ID;
        [RestProperty] public string               Name                => data.Context.UserName;
        /// <summary>
        /// False when there is no ambient context token or it carries no user session.
        /// </summary>
        [RestProperty] public bool                 Current             => EnvironmentContextToken.Current?.UserSession?.ID == ID;
        [RestProperty] public bool                 Primary             => Current;
        [RestProperty] public string               Language            => data.Context.Language;
        public                bool                 WaitForWorkspace    { get => waitForWorkspace; set => waitForWorkspace = value; }
        public                object               WaitForWorkspaceLock           => waitForWorkspaceLock;
        public                UserHost             UserHost            => userHost;
        /// <summary>
        /// Prefers the registered data's web session ID, falls back to the cached one, and is null
        /// when neither exists.
        /// </summary>
        internal              Guid?                 WebSessionId            => data.WebSession != null ? data.WebSession.ID : webSession?.ID;
        /// <summary>
        /// A missing primary zone counts as online; for a given zone state at most one of the
        /// context and cached checks can be true.
        /// </summary>
        internal              bool                 HasContextWebSession      => (Zones.Primary?.Offline ?? false) == false && data.WebSession != null;
        internal              bool                 HasCachedWebSession => (Zones.Primary?.Offline ?? false) && webSession != null;
        internal              bool                 HasAnyWebSession        => HasContextWebSession || HasCachedWebSession;
        internal              VariableSet          Variables           => data.Variables;
        public override       Entity               Parent              => null;
        internal              TriggerGate          SyncGate                => gate;

        internal UserSession(UserSessionData data, UserHost user)
        {
            this.data   = data;
            userHost = user;
        }

        /// <summary>
        /// Returns null unless the configured zone cache is offline. An existing cached session is
        /// returned as is in Default mode, and in EnsureValid mode while its token expires more
        /// than five minutes from now; otherwise its token is replaced by a new workspace token.
        /// With no cached session, one is created from the primary zone and given a token.
        /// </summary>
        internal WebSession GetWebSession(Workspace                  workspace, 
                                         SessionLookupMode mode = SessionLookupMode.Default)
        {
            if (Configuration.Zone.Cache.Offline == false) return null;
            if (webSession != null)
            {
                if (mode == SessionLookupMode.Default) return webSession;
                if (mode == SessionLookupMode.EnsureValid && webSession.Token.Expires > DateTime.UtcNow.AddMinutes(5))
                    return webSession;

                // Re-checking under the lock means that when two threads both see a token three
                // minutes from expiry, the second finds the first's refreshed token and skips a
                // second request.
                lock (syncRoot)
                {
                    if (mode == SessionLookupMode.EnsureValid && webSession.Token.Expires > DateTime.UtcNow.AddMinutes(5))
                        return webSession;

                    var zone = Zones.Primary;
                    // With no primary zone this returns null, not the existing cached session.
                    if (zone is null) return null;

                    webSession.ReplaceToken(zone.Connection.ParseAccessToken(zone.Connection.CreateWorkspaceToken(workspace, webSession.ID, 1800).ToString()));
                }
                return webSession;
            }
            lock (syncRoot)
            {
                // Another thread may have created the session while this one waited for the lock.
                if (webSession != null) return webSession;

                var zone = Zones.Primary;
                if (zone is null) return null;

                var successor = zone.Sessions.CreateSession();
                if (successor != null)
                    successor.ReplaceToken(zone.Connection.ParseAccessToken(
                                    zone.Connection.CreateWorkspaceToken(workspace, successor.ID, 1800).ToString()));

                // A null result from CreateSession is stored as well, so the next call tries
                // again.
                webSession = successor;
                return successor;
            }
        }
        protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
        {
            // Temporarily disabling reading and searching due to issue with ACLs when reading Agent.
            if(action.Equals("read") || action.Equals("search")) return false;

            return base.IsAuthorized(environment, action);
        }
        /// <summary>
        /// Uses the bound host's process context, or null when no host is bound.
        /// </summary>
        public EnvironmentContextToken GetContext()
        {
            return GetContextToken(userHost?.ProcessContext);
        }
        internal EnvironmentContextToken GetContextToken(ProcessContext environment, bool forceGuest = false)
        {
            return EnvironmentContextToken.Get(data, this, environment, forceGuest);
        }
        /// <summary>
        /// The web session change is computed from the old and new data before the swap: old null
        /// and new null gives None, old set and new null gives Removed, a different ID gives
        /// Created (not Removed), and the same ID gives NoChange.
        /// </summary>
        internal ProcessLaunchMode UpdateData(UserSessionData data, UserHost user, out SessionType mutation)
        {
            // First track changes to the web session.
            if (data.WebSession == null)
                mutation = this.data.WebSession == null ? SessionType.None : SessionType.Removed;
            else if (this.data.WebSession == null)
                mutation = SessionType.Created;
            else
                mutation = this.data.WebSession.ID.Equals(data.WebSession.ID) ? SessionType.NoChange : SessionType.Created;

            // Update & swap the reference.
            this.data = data;

            // Track changes to the user host data.
            if (userHost == null)
            {
                userHost = user;

                return ProcessLaunchMode.CreateUserHost;
            }
            // Hosts are compared by reference; passing null while a host is bound clears it and
            // reports ChangeUserHost.
            if (userHost != user)
            {
                userHost = user;

                return ProcessLaunchMode.ChangeUserHost;
            }
            return ProcessLaunchMode.NoChange;
        }
        /// <summary>
        /// Tries two sources, on Windows only: first a value in the user's volatile registry
        /// environment (only when a user ID is known), then the terminal-services client address
        /// for the session ID. Any exception in either step is swallowed and the next step runs;
        /// null means neither produced an address.
        /// </summary>
        internal IPAddress GetClientAddress()
        {
            if (data.Context.UserID != null && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    using var key = Registry.Users.OpenSubKey(data.Context.UserID + "/Volatile Environment");
                    var address = key?.GetValue("GALDEZO_AGENT_FROM_ADDRESS", null);
                    // A malformed value makes IPAddress.Parse throw, which is caught, so the
                    // lookup falls through to the WTS query.
                    if (address != null) return IPAddress.Parse(address.ToString());
                }
                catch
                { }
            }

            if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    var buffer = IntPtr.Zero;
                    if(WtsNative.WTSQuerySessionInformation(IntPtr.Zero, data.Context.ID, WtsClientAddress, out buffer, out _))
                    {
                        var session = Marshal.PtrToStructure<WtsNative.ClientAddress>(buffer);
                        // The address bytes are read from index 2 of the Address array: 4 bytes
                        // for IPv4, 16 for IPv6; any other family falls through to null.
                        if (session.AddressFamily == (uint)AddressFamily.InterNetwork)
                            return new IPAddress(session.Address.AsSpan(2, 4));
                        if (session.AddressFamily == (uint)AddressFamily.InterNetworkV6)
                            return new IPAddress(session.Address.AsSpan(2, 16));
                    }
                }
                catch
                { }
            }           
            return null;
        }
        internal UserSessionContext GetSessionContext() => data.Context;

        /// <summary>
        /// Default returns any cached session, EnsureValid refreshes only within five minutes of
        /// expiry, and Rebuild, like any value other than these two, always replaces the token of
        /// an existing session.
        /// </summary>
        internal enum SessionLookupMode
        {
            Default,
            Rebuild,
            EnsureValid
        }
    }
    /// <summary>
    /// The registry is static, so every instance shares it; the instance overrides add
    /// authorization checks on top of the static lookups.
    /// </summary>
    public sealed class UserSessions : EntitySet<int, UserSession>
    {
        /// <summary>
        /// A plain dictionary, so every access in this class goes through sessionsLock.
        /// </summary>
        private static readonly Dictionary<int, UserSession>    sessions          = new(4);
        /// <summary>
        /// Without recursion a thread holding this lock cannot take it again, so each method here
        /// releases it before calling out, such as to UpdateData's callers or host updates.
        /// </summary>
        private static readonly ReaderWriterLockSlim            sessionsLock          = new(LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// Last launch time in UTC per session ID; writes happen under lockdownLock, while the wait
        /// stage of GetOrStartUserHost reads it without that lock.
        /// </summary>
        private static readonly ConcurrentDictionary<int, DateTime> lockdowns          = new();
        private static readonly object                          lockdownLock          = new();
        public override         Entity                          Parent => null;

        internal UserSessions() { Initialize(); }

        protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
        {
            // Temporarily disabling reading due to issue with ACLs when reading Agent.
            if (action.Equals("read")) return false;

            return base.IsAuthorized(environment, action);
        }
        private void Initialize()
        {}
        /// <summary>
        /// Returns null for an unknown ID.
        /// </summary>
        public static UserSession Get(int id)
        {
            sessionsLock.EnterReadLock();
            try
            {
                if (sessions.TryGetValue(id, out var session))
                    return session;
            }
            finally
            {
                sessionsLock.ExitReadLock();
            }
            return null;
        }

        /// <summary>
        /// A session is ready when it has any web session in foreground mode, or just a bound host
        /// otherwise. With no host bound, a launch is attempted unless one was recorded in the last
        /// 20 seconds; the launch is then awaited by polling every 100 ms until ready or until
        /// hibernate has passed since the recorded time. Example: hibernate 10 s and a launch at T;
        /// a caller at T+4 skips launching and waits at most 6 s. The last lookup is returned and
        /// may be null or not ready.
        /// </summary>
        internal static UserSession GetOrStartUserHost(int id, TimeSpan hibernate, bool foreground = false, OperatingMode operating = OperatingMode.Normal, ShellClient agent = null)
        {
            var session = Get(id);
            if (foreground ? session?.HasAnyWebSession == true : session?.UserHost != null)
                return session;

            // A session with a host but no web session in foreground mode is not relaunched; it
            // only waits.
            if (session?.UserHost is null)
            {
                // 1st stage - Cooldown
                // Prevent this user host from hitting Zone in burst ways by cooling-down on further requests.
                lock (lockdownLock)
                    if (lockdowns.TryGetValue(id, out var lockdown) == false || lockdown.AddSeconds(20) < DateTime.UtcNow)
                    {
                        // If both launch paths fail, the exception is thrown before the timestamp
                        // is recorded, so the next call may retry at once.
                        if (UserHost.LaunchUserHost(id, operating) == false)
                        {
                            if (agent?.StartUserHost(operating) != true)
                            {
                                LogManager.Write(LogLevel.Warning, $"Unable to initialize a data element for the requested user session {id}, generating impromptu fallback. Not found in Zone.");
                                throw new AgentException("Unable to initialize a data element for the requested user session. Not found in Zone.");
                            }
                        }
                        lockdowns[id] = DateTime.UtcNow;
                    }
            }

            // 2nd stage - Wait for the user host to register
            if (lockdowns.TryGetValue(id, out var hibernation) && DateTime.UtcNow < hibernation + hibernate)
            {
                do
                {
                    Thread.Sleep(100);
                    
                    session = Get(id);
                    if (foreground ? session?.HasAnyWebSession == true : session?.UserHost != null)
                        return session;

                } while (DateTime.UtcNow < hibernation + hibernate);
            }
            return session;
        }
        /// <summary>
        /// Returns null for an unknown ID and throws when the caller may not read the session.
        /// </summary>
        public override UserSession Get(EnvironmentContextToken context, int id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            var session = Get(id);
            if(session is null) return null;
            if(session.Authorized(context, "read") == false) throw new Galdezo.Rest.RestAccessDeniedException();
            return session;
        }
        /// <summary>
        /// Returns a snapshot array, so callers iterate outside the lock and later Register or
        /// Remove calls do not affect it.
        /// </summary>
        public static IEnumerable<UserSession> List()
        {
            sessionsLock.EnterReadLock();
            try
            {
                return sessions.Values.ToArray();
            }
            finally
            {
                sessionsLock.ExitReadLock();
            }
        }
        /// <summary>
        /// The snapshot is taken on the first MoveNext, and authorization is checked per session
        /// while enumerating.
        /// </summary>
        public override IEnumerable<UserSession> List(EnvironmentContextToken context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
        {
            var sessions = List();
            foreach (var session in sessions)
            {
                if (session.Authorized(context, "list") == false) continue;
                yield return session;
            }
        }
        /// <summary>
        /// Uses a snapshot; sessions without a bound host are skipped.
        /// </summary>
        internal static void UpdateAll(AgentData data)
        {
            foreach(var session in List())
            {
                session.UserHost?.Update(data);
            }
        }
        internal static void SetOfflineMode(bool offline)
        {
            foreach (var session in List())
            {
                session.UserHost?.ToggleOfflineMode(offline);
            }
        }
        /// <summary>
        /// Under the write lock, an unknown ID gets a new session, with mutation Created only if it
        /// carries a web session, and CreateUserHost; a known ID delegates to UpdateData. After the
        /// lock is released, a CreateUserHost result starts the 20-second cooldown unless one is
        /// already running, so GetOrStartUserHost will not launch during that window and its wait
        /// stage measures from this time.
        /// </summary>
        internal static ProcessLaunchMode Register(UserSessionData data, UserHost user, out SessionType mutation)
        {
            mutation = SessionType.None;
            ProcessLaunchMode result;
            sessionsLock.EnterWriteLock();
            try
            {
                if(sessions.TryGetValue(data.Context.ID, out var session) == false)
                {
                    sessions[data.Context.ID] = new UserSession(data, user);
                    mutation = data.WebSession != null ? SessionType.Created : SessionType.None;
                    result = ProcessLaunchMode.CreateUserHost;
                }
                else
                {
                    result = session.UpdateData(data, user, out mutation);
                }
            }
            finally
            {
                sessionsLock.ExitWriteLock();
            }
            if (result == ProcessLaunchMode.CreateUserHost)
            {
                lock (lockdownLock)
                {
                    if (lockdowns.TryGetValue(data.Context.ID, out var lockdown) == false || lockdown.AddSeconds(20) < DateTime.UtcNow)
                        lockdowns[data.Context.ID] = DateTime.UtcNow.AddSeconds(-1);
                }
            }
            return result;
        }
        /// <summary>
        /// Unknown IDs are ignored; the cooldown timestamps are left in place.
        /// </summary>
        internal static void Remove(int sessionID)
        {
            sessionsLock.EnterWriteLock();
            try
            {
                sessions.Remove(sessionID);
            }
            finally
            {
                sessionsLock.ExitWriteLock();
            }
        }
    }    
    /// <summary>
    /// Immutable name/value entry authorized against itself; create and delete are always denied,
    /// and Commit forwards to the parent entity.
    /// </summary>
    public sealed class Variable : Entity<string>
    {
        private readonly Entity parent;
        private readonly string id;
        private readonly string value;
        public override string ID    => id;
        [RestProperty] public string Value => value;
        protected override AuthorizationType   Authorization => AuthorizationType.Self;
        public override   Entity Parent => parent;
        internal Variable(Entity parent, string id, string value)
        {
            this.parent = parent;
            this.id = id;
            this.value = value;
        }
        protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
        {
            if(action.Equals("create") || action.Equals("delete")) return false;
            return base.IsAuthorized(environment, action);
        }
        public override void Commit(EnvironmentContextToken context) => parent.Commit(context);
    }
}
