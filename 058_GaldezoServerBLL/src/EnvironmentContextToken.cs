/*
 * Builds per-request security contexts from an access token, a session or an explicit user, device
 * or server, and answers identity and authorization questions for them. The static Get path
 * resolves the zone from the request host and then looks for a token. It takes the token from the
 * given session, the query string, the Authorization header, or a GUID-named query value or
 * cookie. It then branches on the token's concrete type to load the user, workspace, device or
 * server. Most paths fill fields through an object initializer and then call the private Update,
 * which computes the identity strings, matched contexts and primary context, and stores the
 * environment entry that Authorized uses. The Update overloads and Create methods rerun that
 * recomputation after changing the user, device or session, and DynamicIdentities defers it until
 * identities are counted or enumerated.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using Galdezo.DAL;
using Galdezo.Cache;
using Galdezo.WebServer;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    /// <summary>Provides an environment context based on a token.</summary>
    [RestResource]
    public class EnvironmentContextToken : EnvironmentContext
    {
        /// <summary>
        /// Shared empty defaults keep Identities and Contexts non-null before Update runs. Update
        /// assigns new collections instead of adding to these, so the shared instances stay empty
        /// for every object.
        /// </summary>
        private static readonly HashSet<string> emptyHashSet = new HashSet<string>();
        private static readonly ICollection<Context> emptyContexts = new Context[0];

        private EnvironmentContextElevated elevated;
        private VariableSet variableSet;
        private ICollection<string> identities = emptyHashSet;
        private ICollection<Context> contexts = emptyContexts;

        /// <summary>
        /// Session of the device the request comes from, kept apart from session, which may belong
        /// to the user. Update prefers it over Session when gathering device identities.
        /// </summary>
        private Session deviceSession;
        private User user;
        private Device device;
        private Workspace workspace;
        private AccessToken token;
        private Server server;
        private Zone zone;
        private EnvironmentSession localSession;
        private EnvironmentRequest request;
        /// <summary>
        /// First context resolved by Update, or null when the zone matches none for this
        /// environment.
        /// </summary>
        private Context primaryContext;
        private Session session;
        /// <summary>
        /// Environment entry built by ToEntryInternal and reused by ToEntry, Update and Authorized.
        /// Once it is set, Update keeps it instead of rebuilding it.
        /// </summary>
        private RestEntry cache;
        /// <summary>
        /// Property names left out of the entry that ToEntryInternal builds. Only the Create
        /// overload taking zone, user and device sets it.
        /// </summary>
        private ICollection<string> excludeProperties;

        /// <summary>
        /// Guards only the first build of the variable set in the VariableSet getter.
        /// </summary>
        private readonly object variableLock = new object();

        /// <summary>Gets the current user.</summary>
        public override User User
        {
            get { return user; }
        }
        /// <summary>Gets the current device.</summary>
        public override Device Device
        {
            get { return device; }
        }
        /// <summary>Gets the current workspace.</summary>
        public override Workspace Workspace
        {
            get { return workspace; }
        }
        /// <summary>Gets the current access token.</summary>
        public override AccessToken Token
        {
            get { return token; }
        }
        /// <summary>Gets the current server.</summary>
        public override Server Server
        {
            get { return server; }
        }
        /// <summary>Gets the current zone.</summary>
        public override Zone Zone
        {
            get { return zone; }
        }
        /// <summary>Gets the local GaldeZo session.</summary>
        /// <remarks>When running the GaldeZo Server locally as a service on the current session, the local client session will also resolve to the local GaldeZo session. Otherwise this value is null.</remarks>
        public override EnvironmentSession LocalSession
        {
            get { return localSession; }
        }
        /// <summary>Gets the current request.</summary>
        public override EnvironmentRequest Request
        {
            get { return request; }
        }
        /// <summary>Gets the identities for the context.</summary>
        /// <remarks>This includes any combination of device GUIDs, device names, user names, memberships, device collections and contexts relevant to either the current device or user.</remarks>
        public override ICollection<string> Identities
        {
            get { return identities; }
        }
        /// <summary>Gets a list of currently matched context rules.</summary>
        public override ICollection<Context> Contexts
        {
            get { return contexts; }
        }
        /// <summary>Gets the primary context for the current environment.</summary>
        public override Context PrimaryContext
        {
            get { return primaryContext; }
        }
        /// <summary>Gets the data of the current device session, if any.</summary>
        public override IDictionary<string, object> Data
        {
            get
            {
                // Without a session, a new empty dictionary is returned each time, so writes to it
                // are not kept anywhere. A non-writable session is replaced by its
                // InstanceInternal result and stored back into the field, so later reads and the
                // Session property use that instance.
                var current = session;
                if (current == null)
                    return new Dictionary<string, object>();

                if (!current.IsWritable)
                    session = current = current.InstanceInternal();

                return current.Data;
            }
        }
        /// <summary>Gets device session.</summary>
        public override Session Session
        {
            get { return session; }
        }
        /// <summary>Gets or sets the environment scope for the current context, if any.</summary>
        public EnvironmentScope Scope { get; set; }
        /// <summary>Gets the cache behavior for the current context, if any.</summary>
        public Galdezo.DAL.CacheScope RequestCacheScope { get; set; }
        /// <summary>Gets whether or not to inherit the current cache behavior to new queries.</summary>
        public bool RequestCacheScopeInherit { get; set; } = true;
        /// <summary>Gets the authenticator to use in the current environment.</summary>
        public override IdentitySourceAuthenticator Authenticator
        {
            // Non-null only when a primary context exists and has its Authenticator flag set. The
            // authenticator then comes from the identity source that is the user's parent.
            get { return PrimaryContext?.Authenticator == true ? (User.Parent as IdentitySource).Authenticator : null; }
        }
        /// <summary>Gets the current variable set, lazy loaded.</summary>
        public override VariableSet VariableSet
        {
            get
            {
                // Double-checked lazy load: a plain read first, then a second check inside the
                // lock, so concurrent callers that both miss build the set only once.
                VariableSet variableSet = this.variableSet;
                if (variableSet != null)
                    return variableSet;

                lock (variableLock)
                {
                    if (this.variableSet != null)
                        return this.variableSet;

                    variableSet = this.variableSet = new VariableSet();

                    // Layers are added in order: zone variables first, then the matched contexts
                    // in reverse, then user values. Contexts starts with the primary context, so
                    // the primary context's variables are added last of the contexts.
                    variableSet.Set(Zone.Variables.List(System, false, CacheBehavior.Default, CacheAccess.Read));
                    foreach (var context in Contexts.Reverse())
                        variableSet.Set(context.Variables.List(System, false, CacheBehavior.Default, CacheAccess.Read));

                    if (User != null)
                    {
                        variableSet.Set("user.guid", User.ID);
                        variableSet.Set("user.username", User.Name); 
                        variableSet.Set("user.mail", User.Mail);
                        variableSet.Set("user.name", User.Name); 
                        variableSet.Set("user.displayname", User.DisplayName);
                        // The domain is the part of the user ID before the first backslash; for
                        // example corp\alice gives corp.
                        variableSet.Set("user.domain", User.ID.Substring(0, User.ID.IndexOf('\\'))); 
                    }
                    return variableSet;
                }
            }
        }
        /// <summary>Gets elevated access rights using the current context.</summary>
        public override EnvironmentContextElevated Elevated
        {
            // Created on first access with this context as its source and reused afterwards.
            get { return elevated ?? (elevated = new EnvironmentContextElevated(this)); }
        }
        public override string ContentToken
        {
            // Token-based contexts carry no content token, so this property always yields null.
            get { return null; }
        }

        /// <summary>
        /// Most factories use the parameterless constructor. One constructor presets the access
        /// token. Another passes a parent context to the base class for the Create overloads that
        /// derive from an existing context.
        /// </summary>
        private EnvironmentContextToken() { }
        internal EnvironmentContextToken(AccessToken token) : this() { this.token = token; }
        private EnvironmentContextToken(EnvironmentContext parent) : base(parent) { }

        private void Update()
        {
            // Recomputes identities, contexts and primary context from the current user, device,
            // session and zone, so it must run after those fields are set. zone must be non-null,
            // because its ID is formatted into identities and its contexts are always resolved.
            var zone = this.zone;
            var localIdentities = new HashSet<string>();

            var user = this.user;
            if (user != null)
            {
                var userSession = session;
                // The raw user ID and its zone-qualified form are added only when the session
                // carries no Identity. With a session, its identities are copied in; without one,
                // the user's memberships are added in both plain and zone-qualified form.
                if (userSession?.Identity == null)
                {
                    localIdentities.Add(user.ID);
                    // Each identity appears twice, plain and zone-qualified. A user ID corp\alice
                    // in zone 3 gives corp\alice and zone_3\corp\alice.
                    localIdentities.Add(string.Format("zone_{0}\\{1}", zone.ID, user.ID));
                }
                if (userSession != null)
                {
                    foreach (var identity in userSession.Identities)
                        localIdentities.Add(identity);
                }
                else
                {
                    foreach (var membership in user.Memberships)
                    {
                        localIdentities.Add(membership);
                        localIdentities.Add(string.Format("zone_{0}\\{1}", zone.ID, membership));
                    }
                }
            }

            var device = this.device;
            if (device != null)
            {
                // A dedicated device session wins. Without one, the session field stands in, so a
                // single session can supply both user and device identities.
                var deviceSession = this.deviceSession ?? Session;
                if (deviceSession?.Identity == null)
                {
                    // Without a session identity, the device is named device_{ID} plus a
                    // zone-qualified copy. Each device collection the device belongs to is added
                    // in the same two forms.
                    localIdentities.Add(string.Format("device_{0}", device.ID));
                    localIdentities.Add(string.Format("zone_{0}\\device_{1}", zone.ID, device.ID));

                    foreach (Guid collectionID in DeviceCollections.Resolve(device.ID, CacheBehavior.Default))
                    {
                        localIdentities.Add(string.Format("device_{0}", collectionID));
                        localIdentities.Add(string.Format("zone_{0}\\device_{1}", zone.ID, collectionID));
                    }
                }
                else
                {
                    foreach (var identity in deviceSession.Identities)
                        localIdentities.Add(identity);
                }
            }
            // The new collections are published before contexts are resolved. Anything reading
            // this object during resolution therefore sees the current user and device identities
            // and an empty context list, not values from an earlier Update.
            primaryContext = null;
            identities = localIdentities;

            var localContexts = new List<Context>();
            contexts = localContexts;

            // The stored entry is reused when present. Otherwise a new one is built from the
            // object in its current state and kept at the end.
            var cache = this.cache ?? ToEntryInternal();
            foreach (Context context in zone.Contexts.Resolve(cache, CacheBehavior.Default))
            {
                // The first resolved context becomes the primary one.
                if(localContexts.Count == 0)
                    primaryContext = context;

                // Each matched context ID is also added as device_{ID} and its zone-qualified
                // form, so context membership can be tested the same way as device identities.
                localIdentities.Add(string.Format("device_{0}", context.ID));
                localIdentities.Add(string.Format("zone_{0}\\device_{1}", zone.ID, context.ID));
                localContexts.Add(context);
            }

            // CacheEntities receives zone, workspace, device and server once the identities are
            // final.
            CacheEntities(zone, workspace, device, server);
            this.cache = cache;
        }

        public EnvironmentContextToken Create(Session userSession, DeviceSession localSession = null)
        {
            // Derives a user context from this device context. The workspace named by the user
            // session's EntityID supplies the user, so EntityID must have a value. This context's
            // session becomes the device session, and zone, device and request are copied. When no
            // device session is passed, it is looked up by the user session's ID.
            using (new EnvironmentScope(System))
            {
                var workspace = Zone.Workspaces.Get(userSession.EntityID.Value);
                var user = workspace.User;
                if (localSession == null)
                    localSession = DeviceSessions.GetBySession(System, userSession.ID, CacheBehavior.Default);

                var token = new EnvironmentContextToken(this)
                {
                    localSession = localSession != null ? new EnvironmentSession(localSession) : null,
                    zone = this.Zone,
                    device = this.Device,
                    request = Request,
                    token = userSession.Token,
                    session = userSession,
                    deviceSession = Session,
                    workspace = workspace,
                    user = user
                };
                token.Update();
                return token;
            }
        }
        public EnvironmentContextToken CreateDeviceContext()
        {
            // Builds a device-only view of this context with no user, workspace, session or token,
            // keeping device, zone and request. Update then yields only device, collection and
            // context identities.
            var token = new EnvironmentContextToken()
                {
                    device = this.device,
                    user = null,
                    zone = this.zone,
                    workspace = null,
                    request = this.request
                };
            token.Update();
            return token;
        }

        /// <summary>Updates the user of the current token.</summary>
        public void Update(User user)
        {
            // Replaces the user and, when a session exists, upgrades it to that user. A
            // non-writable session is first swapped for its InstanceInternal result so the upgrade
            // lands on that instance. Identities are then recomputed inside a system environment
            // scope.
            this.user = user;
            if (session != null)
            {
                if (!session.IsWritable)
                    session = session.InstanceInternal();

                session.Upgrade(user);
            }

            using (new EnvironmentScope(EnvironmentContext.System))
                Update();
        }

        /// <summary>Updates the current token or device.</summary>
        public void Update(Device device, Session session = null)
        {
            // A passed session replaces the current one outright. Only when none is passed is the
            // existing session made writable and upgraded to the new device.
            this.device = device;
            if (session != null)
                this.session = session;
            else if (this.session != null)
            {
                if (!this.session.IsWritable)
                    this.session = this.session.InstanceInternal();

                this.session.Upgrade(device);
            }

            using (new EnvironmentScope(EnvironmentContext.System))
                Update();
        }

        /// <summary>Sets the user on the token.</summary>
        public static EnvironmentContextToken Create(EnvironmentContext parent, User user)
        {
            // Derives a user context from parent without a token or user session. The parent's
            // session becomes the device session, so device identities can still come from it.
            // Because session is null, user identities come from the user's ID and memberships.
            var token = new EnvironmentContextToken(parent)
                {
                    token = null,
                    zone = parent.Zone,
                    server = parent.Server,
                    device = parent.Device,
                    user = user,
                    session = null,
                    deviceSession = parent.Session,
                    localSession = parent.LocalSession,
                    workspace = null
                };
            token.Update();
            return token;
        }

        /// <summary>Creates a context for the authenticated device</summary>
        public static EnvironmentContextToken Create(Zone zone, User user, Device device, 
            IPAddress source = null, IPAddress forwarded = null, 
            ICollection<EnvironmentRequestHeader> headers = null, 
            ICollection<string> excludeProperties = null, 
            Dictionary<string, HashSet<string>> lookupCache = null)
        {
            // Builds a context for an already authenticated user and device. The workspace is
            // looked up by the user's ID, and request details are kept only when a source address
            // is given.
            var token = new EnvironmentContextToken()
                {
                    device = device,
                    user = user,
                    zone = zone,
                    workspace = user != null ? zone.Workspaces.Get(user.ID) : null,
                    request = source != null ? new EnvironmentRequest(source, forwarded, headers) : null,
                    excludeProperties = excludeProperties
                };
            // With a lookup cache, the identity set is not computed now. DynamicIdentities answers
            // Contains through the shared cache and runs Update only when the set is counted,
            // copied or enumerated.
            if(lookupCache == null)
                token.Update();
            else
                token.identities = new DynamicIdentities(token, lookupCache);
            
            // Runs in both branches, including when Update was skipped.
            token.CacheEntities(token.device, token.zone, token.workspace);
            return token;
        }
        /// <summary>Creates a context for the authenticated server</summary>
        public static EnvironmentContextToken Create(Zone zone, Server server, IPAddress source = null)
        {
            // Server contexts get a token parsed from the claims the zone issues for the server,
            // with 900 passed as given. The request is built from the source address, which may be
            // null.
            var token = new EnvironmentContextToken()
                {
                    zone = zone,
                    server = server,
                    request = new EnvironmentRequest(source),
                    token = Tokens.Parse(zone.Tokens.ServerClaims(server, 900)),
                };
            token.Update();
            return token;
        }
        /// <summary>Creates a context using the authenticated device from the specified path and query.</summary>
        public static EnvironmentContextToken Get(HttpContext httpContext, Session session = null, bool allowCookie = false, CacheBehavior sessionCacheBehavior = CacheBehavior.Default)
        {
            // Delegates to the HttpRequest overload with the same options.
            return Get(httpContext.Request, session, allowCookie, sessionCacheBehavior);
        }
        /// <summary>Creates a context using the authenticated device from the specified path and query.</summary>
        public static EnvironmentContextToken Get(HttpRequest request, Session session = null, bool allowCookie = false, CacheBehavior sessionCacheBehavior = CacheBehavior.Default)
        {
            // A token from a passed session takes priority and skips the query string, header and
            // cookie lookups below.
            AccessToken token = session?.Token;

            using (new EnvironmentScope(System))
            using (new Galdezo.DAL.CacheScope(true, CacheBehavior.Default, CacheAccess.Read))
            {
                // The zone is resolved from the request host name; every later step depends on
                // whether that succeeds.
                var zone = Database.System.Zones.Resolve(request.Url.Host, CacheBehavior.Valid);
                // Currently, if a session was specified, we want to ignore other sources of authentication.
                // This is because we usually only specify a session when we know what user it belongs to.
                if (token == null)
                {
                    // Without a zone, only a server token in the Authorization header is accepted,
                    // parsed by the system database rather than by a zone. If the token names a
                    // zone that cannot be found, the result is null. Otherwise a context is
                    // returned without running Update, with its entry built at once. Any other
                    // case returns null.
                    if (zone == null)
                    {
                        string authToken = request.Headers["Authorization"];
                        if (authToken != null)
                        {
                            // The header must start with the scheme prefix, a seven-letter name
                            // and a space, compared case-insensitively. Substring(7) keeps that
                            // space, which Trim then removes.
                            if (authToken.StartsWith("GaldeZo ", StringComparison.OrdinalIgnoreCase))
                                token = Database.System.Tokens.Parse(authToken.Substring(7).Trim());
                        }

                        Server server = null;
                        var tokenServer = token as AccessTokenServer;
                        if (tokenServer != null)
                        {
                            server = Database.System.Servers.Get(tokenServer.ServerID);

                            if (tokenServer.ZoneID != null && (zone = Database.System.Zones.Get(tokenServer.ZoneID.Value, CacheBehavior.Valid)) == null)
                                return null;
                            
                            var localContext = new EnvironmentContextToken()
                            {
                                token = token,
                                zone = zone,
                                server = server,
                                session = session,
                                request = new EnvironmentRequest(request),
                            };
                            localContext.cache = localContext.ToEntryInternal();
                            return localContext;
                        }
                        return null;
                    }

                    // With a zone, a non-empty session query value is parsed as a zone token
                    // first.
                    if (!string.IsNullOrEmpty(request.QueryString["session"]))
                        token = zone.Tokens.Parse(request.QueryString["session"]);
                }

                if (token == null)
                {
                    // Only when no token was found so far is the Authorization header tried, using
                    // the same prefix rule but now against the zone's tokens.
                    string authToken = request.Headers["Authorization"];
                    if (authToken != null)
                    {
                        if (authToken.StartsWith("GaldeZo ", StringComparison.OrdinalIgnoreCase))
                            token = zone.Tokens.Parse(authToken.Substring(7).Trim());
                    }
                }

                if (token == null)
                {
                    // Last resort: a session ID from the GUID-named query value or, when
                    // allowCookie is set, a cookie with that name. A valid query value means
                    // cookies are not read. A value that fails to parse leaves sid at Guid.Empty,
                    // which skips the session lookup.
                    Guid sid = Guid.Empty;
                    if (request.QueryString["f9c069e3-8a2a-4161-84c9-7f67171c91e6"] == null || !Guid.TryParse(request.QueryString["f9c069e3-8a2a-4161-84c9-7f67171c91e6"], out sid))
                    {
                        // browsers like to send cookies...
                        if (allowCookie)
                        {
                            foreach (Cookie cookie in request.Cookies)
                            {
                                // A matching cookie that does not parse does not end the loop, so
                                // a later cookie with the same name can still supply the ID.
                                if (string.Equals(cookie.Name, "f9c069e3-8a2a-4161-84c9-7f67171c91e6", StringComparison.OrdinalIgnoreCase))
                                    if (Guid.TryParse(cookie.Value, out sid))
                                        break;
                            }
                        }
                    }

                    if (!sid.Equals(Guid.Empty))
                    {
                        // The found session is kept in the parameter, so the branches below reuse
                        // it instead of looking the session up again.
                        session = zone.Sessions.Get(sid, sessionCacheBehavior);
                        if (session != null)
                            token = session.Token;
                    }

                }

                // From here, the token's concrete type picks the branch. A failed lookup in a
                // branch returns an access-denied context rather than null.
                var tokenWorkspace = token as AccessTokenWorkspace;
                if (tokenWorkspace != null)
                {
                    // Each entity lookup tries default caching first and then falls back to stale
                    // data, so an entity only present in stale cache still resolves.
                    Workspace workspace = zone.Workspaces.Get(tokenWorkspace.WorkspaceID);
                    if (workspace == null)
                        workspace = zone.Workspaces.Get(tokenWorkspace.WorkspaceID, CacheBehavior.Stale);
                    if (workspace == null)
                        return AccessDenied(zone, session, request);

                    // The user comes from the workspace or, failing that, a fresh lookup of the
                    // workspace's identity.
                    User user = workspace.User ?? zone.Users.Get(workspace.Identity, CacheBehavior.Fresh);
                    if (user == null)
                        return AccessDenied(zone, session, request);

                    DeviceSession localSession = null;
                    Session deviceSession = null;
                    // The session is looked up only when none was passed or found. The call fills
                    // the session by reference and returns the device session record and the
                    // device session, trying default caching, then stale.
                    if (session == null)
                        zone.Sessions.Get(System, tokenWorkspace.SessionID, CacheBehavior.Default, ref session, out localSession, out deviceSession);

                    if (session == null)
                        zone.Sessions.Get(System, tokenWorkspace.SessionID, CacheBehavior.Stale, ref session, out localSession, out deviceSession);

                    if (session == null)
                        return AccessDenied(zone, session, request);

                    // The device is the device session's entity when that entity is a Device,
                    // otherwise null.
                    Device device = deviceSession?.Entity as Device;

                    var context = new EnvironmentContextToken()
                    {
                        localSession = localSession != null ? new EnvironmentSession(localSession) : null,
                        token = token,
                        user = user,
                        session = session,
                        deviceSession = deviceSession,
                        workspace = workspace,
                        device = device,
                        zone = zone,
                        request = new EnvironmentRequest(request)
                    };
                    context.Update();                    
                    return context;
                }

                var tokenDevice = token as AccessTokenDevice;
                if (tokenDevice != null)
                {
                    Device device = zone.Devices.Get(tokenDevice.DeviceID);
                    if (device == null)
                        device = zone.Devices.Get(tokenDevice.DeviceID, CacheBehavior.Stale);

                    if (device == null)
                        return AccessDenied(zone, session, request);

                    // Device tokens produce a context with no user, workspace or device session;
                    // the session found earlier, if any, is kept.
                    var context = new EnvironmentContextToken()
                    {
                        token = token,
                        device = device,
                        zone = zone,
                        session = session,
                        deviceSession = null,
                        localSession = null,
                        request = new EnvironmentRequest(request)
                    };
                    context.Update();
                    return context;
                }

                var tokenAuthentication = token as AccessTokenAuthentication;
                if (tokenAuthentication != null)
                {
                    // Authentication tokens resolve the user by name, falling back to a fresh
                    // lookup.
                    User user = zone.Users.Get(tokenAuthentication.User);
                    if (user == null)
                        user = zone.Users.Get(tokenAuthentication.User, CacheBehavior.Fresh);

                    if (user == null)
                        return AccessDenied(zone, session, request);

                    var context = new EnvironmentContextToken()
                    {
                        token = token,
                        zone = zone,
                        user = user,
                        session = session,
                        request = new EnvironmentRequest(request)
                    };
                    context.Update();
                    return context;
                }

                var tokenSatellite = token as AccessTokenSatellite;
                if (tokenSatellite != null)
                {
                    // The server must exist and be a satellite server; any other server type is
                    // denied.
                    var server = (zone.Servers.Get(tokenSatellite.ServerID) ?? zone.Servers.Get(tokenSatellite.ServerID, CacheBehavior.Fresh));
                    if (!(server is ServerSatellite))
                        return AccessDenied(zone, session, request);

                    var context = new EnvironmentContextToken()
                    {
                        token = token,
                        zone = zone,
                        server = server,
                        session = session,
                        request = new EnvironmentRequest(request)
                    };
                    context.Update();
                    return context;
                }

                var tokenUser = token as AccessTokenUser;
                if (tokenUser != null)
                {
                    // User tokens always load the user fresh and then find the session as the
                    // workspace branch does, but set no workspace.
                    User user = zone.Users.Get(tokenUser.UserID, CacheBehavior.Fresh);
                    if (user == null)
                        return AccessDenied(zone, session, request);

                    DeviceSession localSession = null;
                    Session deviceSession = null;
                    if (session == null)
                        zone.Sessions.Get(System, tokenUser.SessionID, CacheBehavior.Default, ref session, out localSession, out deviceSession);

                    if (session == null)
                        zone.Sessions.Get(System, tokenUser.SessionID, CacheBehavior.Stale, ref session, out localSession, out deviceSession);

                    if (session == null)
                        return AccessDenied(zone, session, request);

                    Device device = deviceSession?.Entity as Device;

                    var context = new EnvironmentContextToken()
                    {
                        localSession = localSession != null ? new EnvironmentSession(localSession) : null,
                        token = token,
                        user = user,
                        session = session,
                        deviceSession = deviceSession,
                        workspace = null,
                        device = device,
                        zone = zone,
                        request = new EnvironmentRequest(request)
                    };
                    context.Update();
                    return context;
                }

                //allow access denied...
                return AccessDenied(zone, session, request, token);
            }
        }

        private static EnvironmentContextToken AccessDenied(Zone zone, Session session, HttpRequest request, AccessToken invalidToken = null)
        {
            // Holds only zone, session, request and an unrecognized token if there is one. With no
            // user or device, Update gives it only the identities of contexts the zone matches for
            // it.
            var accessDeniedContext = new EnvironmentContextToken()
            {
                token = invalidToken,
                zone = zone,
                session = session,
                request = new EnvironmentRequest(request)
            };
            accessDeniedContext.Update();
            return accessDeniedContext;
        }

        public override bool[] Authorized(IEntity parent, Type type, EffectiveDepth depth, string[] actions)
        {
            // One flag per action, all false unless a policy grants it.
            var result = new bool[actions.Length];

            // A system token is granted every action without consulting policies.
            if (Token is AccessTokenSystem)
            {
                for (int i = 0; i < result.Length; i++)
                    result[i] = true;
                return result;
            }

            // Without a parent entity there are no policies to consult, so every action is denied.
            if (parent == null)
                return result;

            var cacheBehavior = Galdezo.DAL.CacheScope.Current;
            // Policies are read fresh when no cache scope is active or the active scope asks for
            // fresh data; otherwise default caching is used.
            var policies = parent.Effective(this, depth, cacheBehavior == null || cacheBehavior.Behavior == CacheBehavior.Fresh ? CacheBehavior.Fresh : CacheBehavior.Default).ToList();

            var resource = Database.Model.CreateEntry(type);
            // A single access entry is reused for all actions. It bundles the resource type's
            // entry with the stored environment entry, and only its action value changes per loop.
            var accessResource = Database.Model.CreateEntry(new Dictionary<string, object> { { "resource", resource }, { "environment", cache } });

            for (int j = 0; j < actions.Length; j++)
            {
                accessResource.Set("action", actions[j]);
                // The descriptor joins the action and the resource's native type with a bar, for
                // example read|X where X is that type's text.
                string descriptor = actions[j].ToString() + "|" + resource.NativeType.ToString();
                foreach (var policy in policies)
                {
                    // Policies with an empty ID are skipped. The first matching policy decides:
                    // the action is granted if the zone's license test passes, otherwise it stays
                    // denied and no further policies are checked.
                    if (!policy.ID.Equals(Guid.Empty))
                    {
                        if (policy.Match(accessResource, descriptor))
                        {
                            if (Zone != null && !Zone.License.Test(accessResource, descriptor))
                                break;

                            result[j] = true;
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>Converts the environment context to a dynamically compiled rest resource.</summary>
        internal override RestEntry ToEntry()
        {
            // Returns the stored entry, or builds a new one without storing it.
            return cache ?? ToEntryInternal();
        }

        private RestEntry ToEntryInternal()
        {
            // Converts this object using the shared environment-context type. When exclusions are
            // set, readable properties are copied into a new entry, except those whose names are
            // listed.
            RestEntry resource = Database.Model.ToEntry(this, EnvironmentContext.environmentContextType);
            if (excludeProperties?.Count > 0)
            {
                var localResource = Database.Model.CreateEntry(EnvironmentContext.environmentContextType);
                foreach (var property in resource.GetProperties(RestPropertyAccessFlags.Read))
                {
                    if (!excludeProperties.Contains(property.Name))
                        localResource.Set(property.Name, property.Value);
                }
                resource = localResource;
            }
            return resource;
        }

        /// <summary>
        /// Identity collection whose Contains uses a lookup cache supplied by the caller, mapping
        /// an identity name to the user and device IDs it covers. Counting, copying and enumerating
        /// fall back to a full Update. Adding, clearing and removing throw NotSupportedException.
        /// </summary>
        private class DynamicIdentities : ICollection<string>
        {
            private static readonly string[] empty = new string[0];
            private readonly EnvironmentContextToken parent;
            private readonly Dictionary<string, HashSet<string>> cache;


            public int Count
            {
                // Every call runs the parent's Update. Update replaces the parent's identities
                // with a plain set, so after the first such call the parent's Identities no longer
                // return this object.
                get { return Cache.Count; }
            }
            public bool IsReadOnly
            {
                get { return true; }
            }
            private ICollection<string> Cache
            {
                get { parent.Update(); return parent.identities; }
            }

            internal DynamicIdentities(EnvironmentContextToken parent, Dictionary<string, HashSet<string>> cache)
            {
                this.cache = cache;
                this.parent = parent;
            }

            void ICollection<string>.Add(string item) { throw new NotSupportedException(); }
            void ICollection<string>.Clear() { throw new NotSupportedException(); }

            private static IEnumerable<string> AsUsers(IEnumerable<User> users)
            {
                foreach (var user in users)
                    yield return user.ID;
            }

            public bool Contains(string item)
            {
                // The answer is whether the named identity covers this user's ID or the device as
                // device_{ID}. Either may be null when the context has no user or device, and a
                // null then matches nothing.
                string userID = parent.User?.ID;
                string deviceID = parent.Device != null ? "device_" + parent.Device.ID : null;

                // A cached entry answers at once. Lookups run outside the lock, so database calls
                // for one name do not hold up callers asking about others.
                lock (cache)
                {
                    HashSet<string> items;
                    if (cache.TryGetValue(item, out items))
                        return items.Contains(userID) || items.Contains(deviceID);
                }

                Zone zone = parent.Zone;
                Identity identity = zone.Identities.Get(System, item, CacheBehavior.Default, CacheAccess.Default);
                IEnumerable<string> actualItems;
                // Members are worked out by kind. An unknown name covers nothing, and the user's
                // own identity covers itself. A group covers its users, with Everyone covering all
                // zone users. The device's own identity covers itself, and a device collection
                // covers its member devices.
                if (identity == null)
                    actualItems = empty;
                else
                {
                    if (identity is User && identity.ID.Equals(userID))
                        actualItems = new string[] { item };
                    else
                    {
                        var group = identity as Group;
                        if (group != null)
                        {
                            if (group.ID.Equals("Everyone"))
                                actualItems = AsUsers(zone.Users.List(System));
                            else
                                actualItems = group.Users;
                        }
                        else
                        {
                            if (identity.Type == IdentityType.Device && identity.ID.Equals(deviceID))
                                actualItems = new string[] { item };
                            else
                            {
                                if (identity.Type == IdentityType.DeviceCollection)
                                {
                                    Guid collectionID;
                                    // The GUID is the text after the first backslash, or the whole
                                    // ID when there is none, because IndexOf gives -1 and the
                                    // start becomes 0. A bad GUID or a missing collection returns
                                    // false without caching.
                                    if (!Guid.TryParse(identity.ID.Substring(identity.ID.IndexOf('\\') + 1), out collectionID))
                                        return false;

                                    DeviceCollection collection = zone.Collections.Get(System, collectionID, CacheBehavior.Default, CacheAccess.Default);
                                    if (collection == null)
                                        return false;

                                    var collectionDevices = new HashSet<string>();
                                    foreach (Device member in collection.Members.List(System))
                                        collectionDevices.Add("device_" + member.ID);

                                    actualItems = collectionDevices;
                                }
                                else
                                {
                                    // Context identities are never cached, because a match depends
                                    // on this environment. It is evaluated live against the
                                    // parent's entry, and a disabled or missing context never
                                    // matches.
                                    if (identity.Type == IdentityType.Context)
                                    {
                                        Guid contextID;
                                        if (!Guid.TryParse(identity.ID.Substring(identity.ID.IndexOf('\\') + 1), out contextID))
                                            return false;

                                        Context context = zone.Contexts.Get(System, contextID);
                                        if (context == null || !context.Enabled)
                                            return false;

                                        return context.Match(parent.ToEntry(), RestFilterFlags.Default);
                                    }
                                    else
                                        actualItems = empty;
                                }
                            }
                        }
                    }
                }

                // Matching ignores case, so a group listing CORP\ALICE covers the user corp\alice.
                var hashItems = new HashSet<string>(actualItems, StringComparer.OrdinalIgnoreCase);

                lock (cache)
                {
                    HashSet<string> items;
                    // Another caller may have stored the same name in the meantime. Its set is
                    // then used and this one discarded, so all callers see one set per name.
                    if (cache.TryGetValue(item, out items))
                        return items.Contains(userID) || items.Contains(deviceID);

                    cache[item] = hashItems;
                }

                return hashItems.Contains(userID) || hashItems.Contains(deviceID);
            }
            public void CopyTo(string[] array, int arrayIndex)
            {
                // Copying and enumerating work on the set a fresh Update produces.
                Cache.CopyTo(array, arrayIndex);
            }
            public IEnumerator<string> GetEnumerator()
            {
                return Cache.GetEnumerator();
            }
            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
            bool ICollection<string>.Remove(string item) { throw new NotSupportedException(); }
        }
    }
}
