using System.Diagnostics;
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.Rest;

namespace Galdezo.Agent.BLL;

/// <summary>
/// The environment the agent acts in for a caller: its zone, user session, web session and workspace,
/// the access token that authorizes it, the user host that serves it and the variables of all of them.
/// The device's own environment of a zone is its system token; a user's comes from its user session.
/// </summary>
public sealed class EnvironmentContextToken : EnvironmentContext
{
    private static readonly AccessTokenSystem systemToken = new();
    private static readonly Dictionary<Guid, EnvironmentContextToken> zoneTokens = new();
    private static readonly EnvironmentContextToken system = new(null);

    private Zone? zone;
    private UserSession? userSession;
    private WebSession? webSession;
    private Workspace? workspace;
    private AccessToken? token;

    /// <summary>The zone, or null for the device's environment outside any zone.</summary>
    public new Zone? Zone => zone;

    /// <summary>The user session the caller runs in; null for the device.</summary>
    public new UserSession? UserSession => userSession;

    /// <summary>The user's web session with the zone, when logged in.</summary>
    public new WebSession? WebSession => webSession;

    /// <summary>The user's workspace in the zone, when known.</summary>
    public Workspace? Workspace => workspace;

    /// <summary>The access token of the caller: the web session's, else the system's for the device.</summary>
    public AccessToken? Token => token;

    /// <summary>Whether this is the device's own environment (no user session).</summary>
    public bool IsSystem => userSession == null;

    /// <summary>Whether the user session is the one that works with the primary zone.</summary>
    public bool Primary => userSession?.Primary ?? false;

    /// <summary>The environment of the device outside any zone.</summary>
    public static EnvironmentContextToken System => system;

    /// <summary>The environment of the running call: the scope's, else the REST request's.</summary>
    public static EnvironmentContextToken? Current => EnvironmentScope.CurrentContext ?? RestRequestContext.Current?.Session as EnvironmentContextToken;

    private EnvironmentContextToken(Zone? zone)
    {
        SetZone(zone);
        token = systemToken;
        Variables = new Shared.VariableSet(BLL.Variables.GlobalVariables, zone?.Variables.GetVariableSet());
    }

    private EnvironmentContextToken(Zone? zone, UserSession userSession, UserSessionData data, ProcessContext? process, bool forceGuest)
    {
        SetZone(zone);
        this.userSession = userSession;
        base.UserSession = data.Context;
        base.UserHost = userSession.UserHost;
        Process = process;

        if (zone != null && data.WebSession != null)
        {
            try
            {
                webSession = data.WebSession.Token == null
                    ? zone.Sessions.GetSession(data.WebSession.ID)
                    : zone.Sessions.GetOrAddSession(data.WebSession.ID, zone.Connection.ParseAccessToken(data.WebSession.Token));
            }
            catch (Exception ex)
            {
                Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Warning, $"UserSession[{data.Context?.ID}]: web session token refused", ex);
            }
        }
        if (webSession == null && zone != null && Configuration.Zone.Cache.Offline && !forceGuest)
            webSession = userSession.GetWebSession(zone.Workspaces.GetByUserName(system, userSession.Name));

        token = webSession?.Token;
        base.WebSession = webSession?.AsContext();

        if (zone != null)
            workspace = token is AccessTokenWorkspace workspaceToken
                ? zone.Workspaces.GetOrCreateWorkspace(this, userSession, workspaceToken)
                : zone.Workspaces.GetByUserName(system, userSession.Name);

        Variables = new Shared.VariableSet(BLL.Variables.GlobalVariables, zone?.Variables.GetVariableSet(), workspace?.VariableStore.GetVariableSet(), userSession.Variables);
        if (webSession != null)
            webSession.Context = this;
    }

    private void SetZone(Zone? zone)
    {
        this.zone = zone;
        base.Zone = zone == null ? null : new ZoneContext(zone.ID, new Uri(zone.Uri));
    }

    /// <summary>
    /// Takes on the state of <paramref name="other"/> (after the web session of a user showed up).
    /// </summary>
    internal void CopyFrom(EnvironmentContextToken other)
    {
        SetZone(other.zone);
        userSession = other.userSession;
        webSession = other.webSession;
        workspace = other.workspace;
        token = other.token;
        base.UserSession = other.UserSession == null ? null : ((EnvironmentContext)other).UserSession;
        base.WebSession = ((EnvironmentContext)other).WebSession;
        base.UserHost = other.UserHost;
        Process = other.Process;
        Variables = other.Variables;
    }

    /// <summary>The device's environment in <paramref name="zone"/>.</summary>
    public static EnvironmentContextToken Get(Zone? zone)
    {
        if (zone == null)
            return system;

        lock (zoneTokens)
        {
            if (!zoneTokens.TryGetValue(zone.ID, out var result) || result.zone != zone)
                zoneTokens[zone.ID] = result = new EnvironmentContextToken(zone);
            return result;
        }
    }

    /// <summary>The environment a user session works in with the primary zone.</summary>
    internal static EnvironmentContextToken Get(UserSessionData data, UserSession userSession, ProcessContext? process, bool forceGuest = false)
    {
        return new EnvironmentContextToken(Zones.Primary, userSession, data, process, forceGuest);
    }

    /// <summary>The environment an execution runs in.</summary>
    public static EnvironmentContextToken Get(ExecuteContext context) => Get(context.Environment, false);

    /// <summary>
    /// The agent's environment for <paramref name="environment"/>, which may have come back from the
    /// user host as plain data; with <paramref name="refresh"/> a token is looked up again.
    /// </summary>
    public static EnvironmentContextToken Get(EnvironmentContext? environment, bool refresh)
    {
        if (environment is EnvironmentContextToken token && !refresh)
            return token;
        if (environment == null)
            return Get(Zones.Primary);

        var zone = environment.Zone == null ? Zones.Primary : Zones.FindById(system, environment.Zone.ID) ?? Zones.Primary;
        var userSessionContext = environment is EnvironmentContextToken t ? ((EnvironmentContext)t).UserSession : environment.UserSession;
        var userSession = userSessionContext == null ? null : UserSessions.Get(userSessionContext.ID);
        if (userSession == null)
            return Get(zone);

        return userSession.GetContextToken(environment.Process);
    }

    /// <summary>Describes a local process that calls the agent; trusted when it runs from the agent's folder.</summary>
    public static ProcessContext CreateProcessContext(Process process)
    {
        string? path = null;
        try
        {
            path = process.MainModule?.FileName;
        }
        catch (Exception)
        {
        }

        return new ProcessContext
        {
            ID = process.Id,
            SessionId = process.SessionId,
            Name = process.ProcessName,
            Path = path,
            Trusted = path != null && Path.GetFullPath(path).StartsWith(Path.GetFullPath(Configuration.BinPath) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Marks <paramref name="id"/> (a package) as executing in this execution; false when it already is.
    /// </summary>
    public static bool TryEnterExecute(ExecuteContext context, Guid id)
    {
        lock (context.ExecuteDepth)
        {
            if (context.ExecuteDepth.TryGetValue(id, out int depth) && depth > 0)
                return false;
            context.ExecuteDepth[id] = 1;
            return true;
        }
    }

    /// <summary>Ends the execution of <paramref name="id"/> started by <see cref="TryEnterExecute"/>.</summary>
    public static void ExitExecute(ExecuteContext context, Guid id)
    {
        lock (context.ExecuteDepth)
        {
            context.ExecuteDepth.Remove(id);
        }
    }
}
