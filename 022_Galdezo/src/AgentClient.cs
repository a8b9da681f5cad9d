/*
 * Connects the user-side host to a local agent over a JSON-RPC WebSocket and forwards IAgent calls
 * to it. The static constructor registers the single instance and builds the user's session
 * identity, and StartConnectLoop creates the shared client once and opens it. On each connection,
 * agent data is uploaded and applied, and only then is the ready signal set that the Request
 * helpers wait on. After a disconnect the client reconnects following a short pause, unless
 * StopClient has cleared the reconnect flag. Some RPC methods pass failures to the caller; the
 * others log them and return a fallback value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.Json.Rpc;
using Galdezo.Json.Rpc.Clients;
using Galdezo.Logger;
using Galdezo.UserHost.Properties;

internal sealed class AgentClient : IAgent
{
    // --- DIIMPORTS ---
    [DllImport("libc", SetLastError = true)]
    [SupportedOSPlatform("osx"), SupportedOSPlatform("linux")]
    private static extern int getuid();

    // --- FIELDS ---
    private static readonly object WebSocketSync = new object();
    /// <summary>
    /// Set by StartConnectLoop and cleared by StopClient; the Disconnected handler reconnects only
    /// while it is set.
    /// </summary>
    private static readonly ManualResetEvent IsWsConnected = new ManualResetEvent(false); // Not connected

    /// <summary>
    /// Set only after a connection is made and FetchAgentData has run, and reset on disconnect or
    /// stop; Request waits on it before each attempt, and ConnectedSignal exposes this same event.
    /// </summary>
    private static readonly ManualResetEvent IsWsDisconnected = new ManualResetEvent(false); // Not disconnected


    /// <summary>
    /// Created once under WebSocketSync and reused across reconnects; null until StartConnectLoop
    /// first runs.
    /// </summary>
    private static RpcWebSocketClient Client;
    private static readonly Uri AgentUri = new Uri("ws://localhost:180");

    private static readonly UserSessionContext SessionContext;

    /// <summary>
    /// Null until SetWebSession is called, so uploads before that send no web session.
    /// </summary>
    internal static WebSessionContext WebSession { get; private set; }

    internal static ManualResetEvent ConnectedSignal => IsWsDisconnected;

    internal static UserSessionContext UserSession => SessionContext;

    internal static bool IsEnabled { get; set; }


    // --- METHODS ---
    static AgentClient()
    {
        Agent.Instance = new AgentClient();
        Agent.Context = ActionContext.User;

        // Fallback identity for platforms other than Windows, macOS and Linux.
        string sid = Environment.UserName;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // On Windows the account SID string identifies the user.
            sid = WindowsIdentity.GetCurrent().User.Value;
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // linux returns target user if performed from "sudo", so we can't base this on username
            sid = getuid().ToString();
        }

        // The account name joins domain and user with a backslash, so domain D and user U give
        // D\U; the culture falls back to Unknown.
        SessionContext = new UserSessionContext(Process.GetCurrentProcess().GetSessionId(), null, sid, Environment.UserDomainName + "\\" + Environment.UserName, CultureInfo.CurrentUICulture?.Name ?? "Unknown");
    }

    internal static async Task StartConnectLoop()
    {
        // The lock stops concurrent callers, such as a reconnect started by the Disconnected
        // handler, from creating two clients.
        lock (WebSocketSync)
        {
            // Later calls skip this block and reopen the existing client, so the event handlers
            // are attached only once.
            if (Client == null)
            {
                // Instantiating the RPC WebSocket connection but not opening it.
                RpcWebSocketClient client = new RpcWebSocketClient(AgentUri, UserHostService.Instance, new RpcClientOptions
                {
                    Exceptions =
                    {
                        [-20000] = typeof(AgentException),
                    },
                });

                // The agent receives the RPC protocol version and this build's version string from
                // BuildInfo.Describe as request headers.
                client.RequestHeaders[Resources.HeaderNameProtocolVersion] = Galdezo.Json.Rpc.Constants.ProtocolVersion;
                client.RequestHeaders[Galdezo.Json.Rpc.Constants.HeaderVersion] = BuildInfo.Describe();

                client.Connected += RpcClient_Connected;
                client.Disconnected += RpcClient_Disconnected;

                Client = client;
            }

            // Marks that a connection is wanted, so a later disconnect triggers a reconnect.
            IsWsConnected.Set();
        }

        // Connecting runs outside the lock so it does not hold up other callers, and
        // Timeout.Infinite gives it no time limit.
        await Client.ConnectAsync(Timeout.Infinite);
    }


    internal static void StopClient()
    {
        try
        {
            // Both signals are cleared before disconnecting so the Disconnected handler does not
            // start a reconnect.
            IsWsConnected.Reset();
            IsWsDisconnected.Reset();

            Client?.Disconnect();
        }
        catch (Exception ex)
        {
            LogManager.Write(LogLevel.Error, "Shutdown failed", ex);
        }
    }


    private static void RpcClient_Connected(object sender, EventArgs e)
    {
        try
        {
            // FetchAgentData logs and swallows its own failures, so the ready signal is set even
            // if the upload fails. It calls the client directly rather than Request, which would
            // wait on this signal that is only set afterwards.
            FetchAgentData();

            IsWsDisconnected.Set();
        }
        catch (Exception ex)
        {
            LogManager.Write(LogLevel.Error, "RpcWsClient_Connected failed", ex);

            // Skips the success log; the ready signal stays unset.
            return;
        }

        LogManager.Write(LogLevel.Debug, "RpcWsClient_Connected status OK");
    }

    private static void RpcClient_Disconnected(object sender, EventArgs eventArgs)
    {
        // Records whether the connection had been ready, so only a disconnect that follows a
        // completed connection is logged.
        bool wsConn = IsWsDisconnected.WaitOne(0);

        IsWsDisconnected.Reset();

        // Reconnects only while the flag is set; the 500 ms pause blocks the handler's thread, and
        // the new connect task is not awaited.
        if (IsWsConnected.WaitOne(0))
        {
            if (wsConn)
            {
                LogManager.Write(LogLevel.Debug, "RpcWsClient_Disconnected");
            }

            // Wait for 500 ms before reinitialize
            Thread.Sleep(500);

            _ = StartConnectLoop();
        }
    }

    /// <summary>
    /// Uploads the user session data and applies the returned agent data
    /// </summary>
    internal static void FetchAgentData()
    {
        try
        {
            // Sends the known paths, session context and current web session, then applies the
            // returned AgentData; a failure in either step is only logged.
            ApplyAgentData(Client.Request<AgentData>(Constants.Json_Rpc_Method.UsrAgent_SC_Upload, new Dictionary<string, object>
            {
                [Constants.Json_Rpc_Method.UsrAgent_SC_Upload_PARAM_Data] = new UserSessionData
                {
                    Variables = SessionMonitor.KnownPaths,
                    Context = SessionContext,
                    WebSession = WebSession,
                },
            }));
        }
        catch (Exception e)
        {
            LogManager.Write(LogLevel.Error, "Upload user data failed", e);
        }
    }

    /// <summary>
    /// Applies the agent data received from the agent
    /// </summary>
    internal static void ApplyAgentData(AgentData agentData)
    {
        // The configuration is updated first, and the launcher window and tray menu are refreshed
        // after it.
        Configuration.Update(agentData.Configuration);

        LauncherWindow.NavigateToZone();
        TrayMenu.UpdateMenu();
    }

    /// <summary>
    /// Uploads agent session
    /// </summary>
    /// <param name="session"></param>
    internal static void SetWebSession(WebSessionContext session)
    {
        // Stored before the upload so FetchAgentData sends the new session.
        WebSession = session;

        FetchAgentData();
    }


    private static T Request<T>(string method)
    {
        return Request<T>(method, null);
    }

    /// <summary>
    /// Uses a 60000 ms (60 s) timeout per attempt.
    /// </summary>
    private static T Request<T>(string method, Dictionary<string, object> @params)
    {
        return Request<T>(method, 60000, @params);
    }

    /// <summary>
    /// Tries at most twice. A WebSocketException on the first call raises retryCount from 0 to 1,
    /// the loop waits again and retries, and a second such failure is rethrown; other exception
    /// types propagate at once.
    /// </summary>
    private static T Request<T>(string method, int timeout, Dictionary<string, object> @params)
    {
        int retryCount = 0;

        while (true)
        {
            // Do not request until socket is connected
            IsWsDisconnected.WaitOne(2000);

            // The wait returns after 2 s even when the signal is not set, so the call is still
            // attempted.
            try
            {
                return Client.Request<T>(method, timeout, @params);
            }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException or RpcDisconnectedException)
            {
                if (retryCount == 1) throw;
            }

            retryCount++;
        }
    }


    #region RPC-Methods

    public Credential GetCredential(EnvironmentContext context, Guid entityId)
    {
        // Uses Timeout.Infinite and catches nothing, so a failure on the second attempt reaches
        // the caller.
        return Request<Credential>(Constants.Json_Rpc_Method.UsrAgent_SC_GetCredential, Timeout.Infinite, new Dictionary<string, object>
        {
            [Constants.Json_Rpc_Method.UsrAgent_SC_GetCredential_PARAM_Context] = context,
            [Constants.Json_Rpc_Method.UsrAgent_SC_GetCredential_PARAM_EntityId] = entityId,
        });
    }

    public Uri GetContent(ExecuteContext context, ContentRef @ref, bool isInternal = false)
    {
        return Request<Uri>(Constants.Json_Rpc_Method.UsrAgent_SC_GetContent, Timeout.Infinite, new Dictionary<string, object>
        {
            [Constants.Json_Rpc_Method.UsrAgent_SC_GetContent_PARAM_Context] = context,
            [Constants.Json_Rpc_Method.UsrAgent_SC_GetContent_PARAM_ContentRef] = @ref,
            [Constants.Json_Rpc_Method.UsrAgent_SC_GetContent_PARAM_IsInternal] = isInternal,
        });
    }

    public string GetTempFile(string fileName = null)
    {
        // Uses the 60 s default and lets failures propagate.
        return Request<string>(Constants.Json_Rpc_Method.UsrAgent_SC_GetTempFile, new Dictionary<string, object>
        {
            [Constants.Json_Rpc_Method.UsrAgent_SC_GetTempFile_PARAM_FileName] = fileName,
        });
    }

    public PingResult Ping(bool update = false)
    {
        try
        {
            // The update flag is sent under the configuration parameter key; any failure yields
            // PingResult.Unavailable.
            return Request<PingResult>(Constants.Json_Rpc_Method.UsrAgent_SC_Ping, new Dictionary<string, object>
            {
                [Constants.Json_Rpc_Method.UsrAgent_SC_Ping_PARAM_Configuration] = update,
            });
        }
        catch (Exception e)
        {
            LogManager.Write(LogLevel.Error, "Failed to ping", e);
            return PingResult.Unavailable;
        }
    }

    public string AgentPing(string message)
    {
        try
        {
            return Request<string>(Constants.Json_Rpc_Method.UsrAgent_SC_AgentPing, new Dictionary<string, object>
            {
                [Constants.Json_Rpc_Method.UsrAgent_SC_AgentPing_PARAM_Data] = message,
            });
        }
        catch (Exception e)
        {
            LogManager.Write(LogLevel.Error, "Failed to do agent ping", e);
            return null;
        }
    }

    public bool IsOfflineSupported()
    {
        try
        {
            return Request<bool>(Constants.Json_Rpc_Method.UsrAgent_SC_IsOfflineSupported);
        }
        catch (Exception e)
        {
            LogManager.Write(LogLevel.Error, "Failed to check offline support", e);
            return false;
        }
    }

    public bool Refresh(ZoneRefreshType type = ZoneRefreshType.FullRefresh, TriggerEvent triggerEvent = TriggerEvent.GaldezoLogon, bool force = false)
    {
        try
        {
            // No time limit; a failure is logged and reported as false, the same value as an
            // unsuccessful refresh.
            return Request<bool>(Constants.Json_Rpc_Method.UsrAgent_SC_Refresh, Timeout.Infinite, new Dictionary<string, object>
            {
                [Constants.Json_Rpc_Method.UsrAgent_SC_Refresh_PARAM_Type] = type,
                [Constants.Json_Rpc_Method.UsrAgent_SC_Refresh_PARAM_Trigger] = triggerEvent,
                [Constants.Json_Rpc_Method.UsrAgent_SC_Refresh_PARAM_Force] = force,
            });
        }
        catch (Exception e)
        {
            LogManager.Write(LogLevel.Error, "Failed to Refresh", e);
            return false;
        }
    }

    public string ProcessEncodedZoneData()
    {
        try
        {
            return Request<string>(Constants.Json_Rpc_Method.UsrAgent_SC_ProcessEncodedZoneData);
        }
        catch (Exception e)
        {
            LogManager.Write(LogLevel.Error, "Failed to add zone data", e);
            return null;
        }
    }

    public bool TryInitializeEmptyZone(string zoneUuid)
    {
        try
        {
            // A false result can mean either a refusal or a failed call.
            return Request<bool>(Constants.Json_Rpc_Method.UsrAgent_SC_TryInitializeEmptyZone, new Dictionary<string, object>
            {
                [Constants.Json_Rpc_Method.UsrAgent_SC_TryInitializeEmptyZone_PARAM_ZoneUuid] = zoneUuid,
            });
        }
        catch (Exception e)
        {
            LogManager.Write(LogLevel.Error, "Failed to initialize empty zone", e);
            return false;
        }
    }

    public bool SetPromptZoneSetting(PromptZoneSetting setting)
    {
        try
        {
            return Request<bool>(Constants.Json_Rpc_Method.UsrAgent_SC_SetPromptZoneSetting, new Dictionary<string, object>
            {
                [Constants.Json_Rpc_Method.UsrAgent_SC_SetPromptZoneSetting_PARAM_Setting] = setting,
            });
        }
        catch (Exception ex)
        {
            LogManager.Write(LogLevel.Error, "Failed to SetPromptZoneSetting", ex);
            return false;
        }
    }

    public string GetWebLink(EnvironmentContext environmentContext, string filename)
    {
        // The filename goes under the target parameter key, and failures propagate to the caller.
        return Request<string>(Constants.Json_Rpc_Method.UsrAgent_SC_GetWebLink, Timeout.Infinite, new Dictionary<string, object>
        {
            [Constants.Json_Rpc_Method.UsrAgent_SC_GetWebLink_PARAM_EnvironmentContext] = environmentContext,
            [Constants.Json_Rpc_Method.UsrAgent_SC_GetWebLink_PARAM_Target] = filename,
        });
    }

    #endregion // RPC-Methods
}
