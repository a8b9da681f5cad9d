using System.ServiceProcess;
using Galdezo.Agent.BLL;
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.Logger;
using Galdezo.WebServer;

namespace Galdezo.Agent
{
    /// <summary>
    /// The agent's start: a console program when interactive (Esc stops it), a service otherwise. It loads the agent configuration, sets up logging, initializes plugins,
    /// database, variables, network observer and content handlers, serves the agent's web listener on
    /// localhost and then pings and refreshes its zone.
    /// </summary>
    public class Service : ServiceBase
    {
        /// <summary>The port the user host and the shell connect to (ws://localhost:180).</summary>
        private const ushort ListenerPort = 180;

        private static Thread _th;
        private static EventWaitHandle _wh;
        private static AgentListener _listener;

        private static void Main(string[] args)
        {
            var service = new Service();
            LogManager.Add(LogLevel.Info, true, true);

            if (Environment.UserInteractive && !Console.IsInputRedirected)
            {
                service.OnStart(args);
                while (Console.ReadKey(true).KeyChar != 27)
                {
                }
                service.OnStop();
            }
            else
            {
                Run(service);
            }
        }

        private void ThreadMain()
        {
            LogManager.Write(LogLevel.Info, "Galdezo Agent is starting up...");
            LogManager.Write(LogLevel.Info, "Reading configuration {0}...", Configuration.AgentConfigPath);
            try
            {
                Configuration.Load(ConfigurationType.Device);
            }
            catch (Exception ex)
            {
                LogManager.Write(LogLevel.Critical, "Could not load configuration: {0}", ex.ToString());
                return;
            }

            LogManager.Write(LogLevel.Info, "Initializing logging...");
            LogManager.Set(Configuration.Agent.Log.Level);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Configuration.Agent.Log.AgentPath)!);
                LogManager.Write(LogLevel.Info, "Adding logging file at {0}.", Configuration.Agent.Log.AgentPath);
                LogManager.Add(Configuration.Agent.Log.AgentPath, Configuration.Agent.Log.Level, true, append: true, rotateCount: Configuration.Agent.Log.RotateCount, rotateSize: Configuration.Agent.Log.RotateSize);
            }
            catch (Exception ex)
            {
                LogManager.Write(LogLevel.Critical, "Could not add logging file: {0}", ex.ToString());
                return;
            }

            LogManager.Write(LogLevel.Info, "Logging level is {0}.", Configuration.Agent.Log.Level);
            LogManager.Write(LogLevel.Debug, "BinPath: {0}", Configuration.BinPath);
            LogManager.Write(LogLevel.Debug, "DataPath: {0}", Configuration.DataPath);
            LogManager.Write(LogLevel.Info, "Zone: {0}", Configuration.Agent.Zone);

            try
            {
                LogManager.Write(LogLevel.Info, "Initializing plugin system...");
                PluginSystem.Initialize();
                LogManager.Write(LogLevel.Info, "Initializing database...");
                Database.Initialize();
                Variables.Initialize();
                NetworkObserver.Initialize();
                ContentLocationHandler.RegisterHandler();
            }
            catch (Exception ex)
            {
                LogManager.Write(LogLevel.Critical, ex.ToString());
                return;
            }

            LogManager.Write(LogLevel.Info, "Creating HTTP server on 127.0.0.1:{0}...", ListenerPort);
            _listener = new AgentListener();
            _listener.AddPrefix(ListenerPort, "127.0.0.1");
            _listener.RegisterHandler(new ServiceHandler());
            _listener.RegisterHandler(new BLL.WebHandlers.Agent());
            _listener.RegisterHandler(new BLL.WebHandlers.Shell());
            _listener.RegisterHandler(new BLL.WebHandlers.OAuth2.Token());
            var listening = _listener.Start();
            LogManager.Write(LogLevel.Info, "HTTP Service running.");

            var zone = Zones.Primary;
            if (zone == null)
            {
                LogManager.Write(LogLevel.Warning, "No zone configured.");
            }
            else
            {
                LogManager.Write(LogLevel.Info, "Ping of zone {0}: {1}", zone.Uri, zone.Ping(true));
                zone.Refresh(EnvironmentContextToken.Get(zone), ZoneRefreshType.FullRefresh, TriggerEvent.AgentStartup, true);
            }

            LogManager.Write(LogLevel.Info, "Agent {0} is now running...", DateTime.Now);
            WaitHandle.WaitAny([_wh, ((IAsyncResult)listening).AsyncWaitHandle]);
            if (listening.IsFaulted)
                LogManager.Write(LogLevel.Critical, "HTTP Service failed: {0}", listening.Exception!.InnerException!.ToString());
        }

        protected override void OnStart(string[] args)
        {
            _wh = new EventWaitHandle(false, EventResetMode.ManualReset);
            _th = new Thread(new ThreadStart(ThreadMain));
            base.OnStart(args);
            _th.Start();
        }

        protected override void OnStop()
        {
            LogManager.Write(LogLevel.Info, "Service is stopping...");
            _listener?.Stop();
            _wh?.Set();
            _th.Join();
            LogManager.Write(LogLevel.Info, "Stopped.");
            base.OnStop();
        }

        /// <summary>
        /// The agent's web listener; a request's session is the environment of the web session its
        /// bearer token names (or the token's error, which the REST handler reports).
        /// </summary>
        private sealed class AgentListener : Listener
        {
            public override object GetSession(HttpContext httpContext, RequestHandlerAsync handler)
            {
                var authorization = httpContext.Request.Headers["Authorization"];
                var zone = Zones.Primary;
                if (zone == null || authorization == null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                    return null;
                try
                {
                    return zone.Connection.ParseAccessToken(authorization.Substring(7)) is AccessTokenWorkspace token
                        ? zone.Sessions.GetSession(token.SessionID)?.Context
                        : null;
                }
                catch (Exception ex)
                {
                    return ex;
                }
            }
        }
    }
}
