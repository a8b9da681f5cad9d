/*
 * Runs the per-session user host: Main checks the arguments and a named mutex, loads device and
 * user configuration, sets up logging and modules, starts the agent client, builds a hidden main
 * web window and then blocks until that window exits. A background ping thread is started only
 * after the window is ready. It first applies the requested operating mode through deployment, a
 * zone prompt, the launcher or the login window, and afterwards keeps the agent alive with
 * periodic pings or forced refreshes. The threads share the static mode fields and coordinate
 * through two wait handles, one marking the window ready and one asking the ping loop to stop
 * before cleanup.
 */
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.Common;
using Galdezo.Logger;
using Galdezo.WebWindow;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Galdezo.Agent.Shell;
using Galdezo.UserHost;
using UserHost;

class AgentProgram
{
    /// <summary>
    /// Set once in Main, after the window is created, activated and given its tray menu. Until then
    /// the MainWindow getter blocks, so other threads never receive a null window.
    /// </summary>
    private static readonly ManualResetEventSlim _loopWaitHandle = new ManualResetEventSlim(false);

    /// <summary>
    /// Manual reset, so once Main sets it, it stays signaled. The ping loop's WaitOne(sleep) serves
    /// both as an interruptible sleep and as the exit test.
    /// </summary>
    private static readonly ManualResetEvent _stopWaitHandle = new ManualResetEvent(false);

    private static WebWindow? _window = null;
    /// <summary>
    /// The mode the ping loop has last applied. It stays Unknown until the startup branch of the
    /// loop finishes once, and that Unknown value is what makes the branch run.
    /// </summary>
    private static OperatingMode _lastOperatingMode = OperatingMode.Unknown;

    /// <summary>
    /// Created when the type is initialized but started only by Main, after _loopWaitHandle is set.
    /// </summary>
    private static readonly Thread _pingThread = new Thread(StartPingLoop);

    #region PropertyInitializers

    /// <summary>
    /// A zero timeout polls the stop handle without blocking.
    /// </summary>
    internal static bool IsShutdownSignaled => _stopWaitHandle.WaitOne(0);

    /// <summary>
    /// The requested mode. Main sets it from the operatingMode argument, and the ping loop compares
    /// it with _lastOperatingMode on every pass.
    /// </summary>
    internal static OperatingMode CurrentMode { get; set; } = OperatingMode.Normal;

    /// <summary>
    /// Leaves Disabled at most once, when the ping loop finds deployment enabled in the
    /// configuration.
    /// </summary>
    internal static DeploymentMode DeploymentState { get; set; } = DeploymentMode.Disabled;

    internal static WebWindow MainWindow
    {
        get
        {
            _loopWaitHandle.Wait();
            return _window!;
        }
        private set
        {
            // Keeps MainForm.Form and _window pointing at the same window.
            MainForm.Form = value;
            _window = value;
        }
    }

    internal static OperatingMode AppliedMode => _lastOperatingMode;

    #endregion PropertyInitializers

    /// <summary>
    /// Runs on the thread pool and is not awaited, so the caller neither waits for it nor sees its
    /// outcome. The launcher gets the first chance to refresh. Agent.Instance.Refresh runs only
    /// when the mode is Unknown or the launcher returns false, and its failures are logged.
    /// </summary>
    internal static void QueueZoneRefresh(ZoneRefreshType type = ZoneRefreshType.FullRefresh, TriggerEvent trigger = TriggerEvent.Refresh, bool force = false)
    {
        _ = Task.Run(() =>
        {
            if (CurrentMode == OperatingMode.Unknown || !LauncherWindow.RefreshZoneState(type, trigger, force))
            {
                try
                {
                    Agent.Instance.Refresh(type, trigger, false);
                }
                catch (Exception ex)
                {
                    LogManager.Write(LogLevel.Error, "Failed to refresh Agent!", ex);
                }
            }
        });
    }

    internal static void StartZoneLauncher()
    {
        LoginWindow.RequestLoginWindow();
    }

    /// <summary>
    /// Wired to WindowManager.OnClose in Main.
    /// </summary>
    private static void OnWindowManagerClose(object? sender, EventArgs e)
    {
        CloseWindows();
    }

    /// <summary>
    /// Shared by the WindowManager close handler and by Main's shutdown sequence.
    /// </summary>
    private static void CloseWindows()
    {
        LauncherWindow.CloseWindow();
        WebWindowManager.CloseAll();
    }

    static void StartPingLoop()
    {
        // Starts at 0, so the first pass runs at once. Every later path sets sleep before
        // continuing, and the delay happens in the loop condition.
        int sleep = 0;
        int pingRetry = 0;

        int agentLoopCounter = 0;
        int offlineLoopCounter = 0;
        while (!_stopWaitHandle.WaitOne(sleep))
        {
            try
            {
                PingResult ping = PingResult.Success;
                OperatingMode newOperatingMode = CurrentMode;

                // Until the agent client reports a connection, the loop only polls every 500 ms.
                if (!AgentClient.ConnectedSignal.WaitOne(0))
                {
                    sleep = 500;
                    continue;
                }

                // The startup branch runs when no mode has been applied yet, or on a switch from
                // Hidden to Normal. A switch from Normal to Hidden does not re-enter it; the
                // Normal branch below keeps running instead.
                if (_lastOperatingMode == OperatingMode.Unknown || (_lastOperatingMode == OperatingMode.Hidden && newOperatingMode == OperatingMode.Normal))
                {
                    // The emergency argument leaves CurrentMode Unknown, so the loop idles here
                    // and never applies a mode.
                    if (newOperatingMode == OperatingMode.Unknown)
                    {
                        sleep = 500;
                        continue;
                    }

                    // While deployment is enabled, every pass ends here with a 5 s sleep.
                    // _lastOperatingMode therefore stays Unknown, and the zone, launcher and ping
                    // steps below never run. The state is chosen and the shell started only on the
                    // first such pass, and the shell is started only for the Device context with
                    // Start set. The object it returns is disposed at once.
                    if (Configuration.Agent.Deployment.Enabled)
                    {
                        if (DeploymentState == DeploymentMode.Disabled)
                        {
                            DeploymentState = Configuration.Agent.Deployment.Context == Configuration.DeploymentContext.Device ? DeploymentMode.Device : DeploymentMode.User;
                            LogManager.Write(LogLevel.Info, @"Starting deployment agent.");

                            if (Configuration.Agent.Deployment.Start)
                            {
                                if (DeploymentState == DeploymentMode.Device)
                                {
                                    LogManager.Write(LogLevel.Info, @"Starting shell as UID 0.");

                                    using (ShellAPI.Start(new[] { @"-r0" }))
                                    { }
                                }
                            }
                        }

                        sleep = 5000;
                        continue;
                    }

                    // Prompts only while no zone URI is configured. If the selection window
                    // opened, both configurations are reloaded, with errors ignored, and the loop
                    // re-checks in 500 ms. If it could not open, prompting is disabled both in the
                    // agent and locally, so the next pass skips this block.
                    if (Configuration.Agent.PromptZone == PromptZoneSetting.Force || Configuration.Agent.PromptZone == PromptZoneSetting.Show)
                    {
                        if (string.IsNullOrEmpty(Configuration.Agent?.Zone?.AbsoluteUri))
                        {
                            if (ShellWindow.OpenWindow(@"zoneSelection"))
                            {
                                try
                                {
                                    Configuration.Load(ConfigurationType.Device);
                                    Configuration.Load(ConfigurationType.User);
                                }
                                catch { }

                                TrayMenu.UpdateMenu();

                                sleep = 500;
                                continue;
                            }
                            else
                            {
                                Agent.Instance.SetPromptZoneSetting(PromptZoneSetting.Disabled);
                                Configuration.Agent!.PromptZone = PromptZoneSetting.Disabled;

                                sleep = 500;
                                continue;
                            }
                        }
                    }

                    // Wait for zone
                    if (Configuration.Zone.Launcher.Start == Configuration.LauncherStartMode.Connected || (Configuration.Zone.Launcher.Start == Configuration.LauncherStartMode.Auto && !Agent.Instance.IsOfflineSupported()))
                    {
                        // A launcher that must start connected, or Auto mode without offline
                        // support, needs a successful ping before it continues. Network and SSL
                        // punch failures wait 60 s; any other failure waits 5 s.
                        if ((ping = Agent.Instance.Ping(true)) != PingResult.Success)
                        {
                            sleep = ping == PingResult.PunchFailedNetwork || ping == PingResult.PunchFailedSslError ? 60000 : 5000;
                            continue;
                        }
                    }

                    // Check ping
                    if ((Configuration.Zone.Launcher.Enabled && (Configuration.Zone.Launcher.Start != Configuration.LauncherStartMode.Disabled || LauncherWindow.IsOpen))
                        || Configuration.Zone.Login.Enabled)
                    {
                        bool pingFailed = false;

                        // The argument to Ping is true only on the third attempt. Trace: pingRetry
                        // 0 fails, becomes 1 and retries after 2 s; 1 fails, becomes 2 and
                        // retries; the Ping(true) attempt fails, pingRetry becomes 3 and the ping
                        // counts as failed. Network and SSL failures skip the retries. pingRetry
                        // is never reset, so a later entry into this branch fails after one
                        // attempt.
                        if ((ping = Agent.Instance.Ping(pingRetry == 2)) != PingResult.Success)
                        {
                            if (ping != PingResult.PunchFailedNetwork && ping != PingResult.PunchFailedSslError && ++pingRetry < 3)
                            {
                                sleep = 2000;
                                continue;
                            }

                            LogManager.Write(LogLevel.Info, "Ping failed!");
                            pingFailed = true;
                        }

                        // Set to true only when the ping counted as failed.
                        AgentClient.IsEnabled = pingFailed;
                        // In Normal mode a managed launcher is shown if it is not disabled or is
                        // already open. Every other case requests the login window.
                        if (newOperatingMode == OperatingMode.Normal && LauncherWindow.IsManagedLauncher
                            && (Configuration.Zone.Launcher.Start != Configuration.LauncherStartMode.Disabled || LauncherWindow.IsOpen))
                        {
                            LauncherWindow.ShowLauncher();
                        }
                        else
                        {
                            StartZoneLauncher();
                        }
                    }

                    // Recorded only after the launcher step, so the branch runs again only on the
                    // next Hidden to Normal switch.
                    _lastOperatingMode = newOperatingMode;

                    if (newOperatingMode == OperatingMode.Hidden)
                    {
                        LogManager.Write(LogLevel.Debug, "Session state changed to 'Logged Out'.");
                    }
                    else
                    {
                        LogManager.Write(LogLevel.Debug, "Session state changed to 'Logged In'.");
                    }
                }
                else if (_lastOperatingMode == OperatingMode.Normal)
                {
                    if (Configuration.Zone.Refresh.Interval > 0)
                    {
                        // A pass takes about 5 s in Normal mode, so a forced refresh comes every
                        // max(Interval, 900) / 5 passes. Example: an interval of 300 gives 900 / 5
                        // = 180 passes, about 900 s. An interval of 3600 gives 720 passes, about
                        // 3600 s. The 900 floor keeps the divisor at least 180, so it is never
                        // zero. On the refresh pass, the agent ping is skipped.
                        if (++agentLoopCounter % (Math.Max(Configuration.Zone.Refresh.Interval, 900) / 5) == 0)
                        {
                            QueueZoneRefresh(force: true);
                        }
                        else
                        {
                            Agent.Instance.AgentPing(string.Empty);
                        }
                    }
                    else
                    {
                        Agent.Instance.AgentPing(string.Empty);
                    }
                }
                else if (_lastOperatingMode == OperatingMode.Hidden)
                {
                    // Hidden passes run every 500 ms, so pinging on every tenth pass means about
                    // one ping every 5 s.
                    if (++offlineLoopCounter % 10 == 0)
                    {
                        Agent.Instance.AgentPing(string.Empty);
                    }
                }

                sleep = _lastOperatingMode == OperatingMode.Normal ? 5000 : 500;
            }
            catch (Exception ex)
            {
                // Any exception backs off for a minute. The counters and retry state are kept.
                sleep = 60000;
                LogManager.Write(LogLevel.Error, "Failed to ping agent", ex);
            }
        }
    }

    [STAThread]
    static void Main()
    {
        // An operatingMode of "emergency", in any letter case, gives Unknown. Any other value
        // gives Hidden, and without the argument the mode stays Normal.
        var args = CmdLine.ParseArguments(true);

        if (args.TryGetValue(@"operatingMode", out string? newOperatingMode))
        {
            if (string.Equals(newOperatingMode, @"emergency", StringComparison.OrdinalIgnoreCase))
                CurrentMode = OperatingMode.Unknown;
            else
                CurrentMode = OperatingMode.Hidden;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // On Windows with the user argument, the process quits only when token duplication
            // fails and the session is not interactive.
            if (args.ContainsKey(@"user") && !WindowThreads.DuplicateProcessToken(uint.MaxValue) && !WindowThreads.IsInteractive())
            {
                return;
            }
        }

        // This flag is passed only to an already running instance. For this process, the devTools
        // check after configuration load decides.
        bool devToolsEnabled = args.ContainsKey(@"devTools") ? true : false;

        try
        {
            // Allows at most 8 concurrent connections per endpoint, and lets the operating system
            // choose the TLS protocol.
            ServicePointManager.DefaultConnectionLimit = 8;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;

            string? title = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;

            // Make sure only one user host is running per user session
            string unique = @"Galdezo BMC Credential Provider USERHOST";
            // On macOS and Linux the name includes the session ID, so one host runs per session.
            // On Windows the fixed name is used.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                unique = $@"Global\galdezo-bmc-userhost-{AgentClient.UserSession.ID}";

            using (Mutex mutex = new Mutex(false, unique))
            {
                try
                {
                    // A zero-timeout, non-blocking attempt. If another process holds the mutex, a
                    // Normal-mode start asks that instance through the shell to toggle its
                    // launcher, with shell errors ignored. The process then exits with code 0 in
                    // every case.
                    if (!mutex.WaitOne(0, true))
                    {
                        if (CurrentMode == OperatingMode.Normal)
                        {
                            LogManager.Write(LogLevel.Info, @"userHost is already running.");
                            try
                            {
                                Galdezo.Agent.Shell.Shell.Connect(-1);
                                try
                                {
                                    Galdezo.Agent.Shell.Shell.ToggleLauncher(true, devToolsEnabled);
                                }
                                finally
                                {
                                    Galdezo.Agent.Shell.Shell.Disconnect();
                                }
                            }
                            catch { }
                        }
                        else
                        {
                            LogManager.Write(LogLevel.Info, @"Another instance of userHost is already running. Shutting down.");
                        }

                        Environment.Exit(0);
                    }
                }
                catch (AbandonedMutexException)
                {
                }

                // Load agent configuration
                LogManager.Write(LogLevel.Info, $@"Starting {title}...");
                LogManager.Write(LogLevel.Info, $@"Agent configuration = {Configuration.UserHostConfigPath}...");

                try
                {
                    // Configuration failures are only logged, and startup continues with whatever
                    // was loaded.
                    Configuration.Load(ConfigurationType.Device);
                }
                catch (Exception ex)
                {
                    LogManager.Write(LogLevel.Error, $@"Failed to initialize system configuration!", ex);
                }

                try
                {
                    Configuration.Load(ConfigurationType.User);
                }
                catch (Exception ex)
                {
                    LogManager.Write(LogLevel.Error, $@"Failed to initialize user profile configuration!", ex);
                }

                LogManager.Write(LogLevel.Info, @"User configuration loaded from agent.xml");

                // Override devTools-Flag from config
                if (args.ContainsKey(@"devTools") || Configuration.Zone.Launcher.DevTools)
                {
                    // Either the argument or the configuration enables dev tools. Nothing here
                    // turns them off.
                    WebWindow.DevToolsEnabled = true;
                }

                LogManager.Set(Configuration.Agent.Log.Level);

                // Initialize logging
                try
                {
                    LogManager.Write(LogLevel.Info, @"Setting userhost local log file to " + Configuration.Agent.Log.UserHostPath);

                    string? logFilePath = Path.GetDirectoryName(Configuration.Agent.Log.UserHostPath);
                    // Creates the log directory if it is missing. An IOException exits with -2 and
                    // any other failure with -3.
                    if (!Directory.Exists(logFilePath))
                    {
                        Directory.CreateDirectory(logFilePath!);
                    }

                    LogManager.Add(Configuration.Agent.Log.UserHostPath, Configuration.Agent.Log.Level, true, true, Configuration.Agent.Log.RotateCount, Configuration.Agent.Log.RotateSize);
                }
                catch (IOException)
                {
                    LogManager.Write(LogLevel.Critical, $@"Failed to write log file. Stopping {title}...");
                    Environment.Exit(-2);
                }
                catch (Exception ex)
                {
                    LogManager.Write(LogLevel.Critical, "Unable to initialize log file. Stopping userhost", ex);
                    Environment.Exit(-3);
                }

                LogManager.Write(LogLevel.Info, $@"Starting {title} v{BuildInfo.Describe()}");
                LogManager.Write(LogLevel.Info, $@".Net version: {Environment.Version}");
                LogManager.Write(LogLevel.Info, $@"Log level: {Configuration.Agent.Log.Level}");

                LogManager.Write(LogLevel.Debug, $@"BasePath = {Configuration.BasePath}");
                LogManager.Write(LogLevel.Debug, $@"BinPath = {Configuration.BinPath}");
                LogManager.Write(LogLevel.Debug, $@"ResourcesPath = {Configuration.ResourcesPath}");
                LogManager.Write(LogLevel.Debug, $@"TempPath = {Configuration.TempPath}");
                LogManager.Write(LogLevel.Debug, $@"DataPath = {Configuration.DataPath}");
                LogManager.Write(LogLevel.Debug, $@"CachePath = {Configuration.CachePath}");

                LogManager.Write(LogLevel.Info, $@"RequestedOperatingMode = {CurrentMode}");
                LogManager.Write(LogLevel.Info, $@"Session ID = {System.Diagnostics.Process.GetCurrentProcess().GetSessionId()}");

                BrowserPopups.Close();

                LogManager.Write(LogLevel.Info, "logging started.");

                // Load modules ...
                try
                {
                    // A failure to load modules is logged and does not stop startup.
                    ModuleLoader.LoadModules(Configuration.BinPath!);
                }
                catch (Exception ex)
                {
                    LogManager.Write(LogLevel.Error, $@"Error loading modules", ex);
                }

                LogManager.Write(LogLevel.Info, "setting up shared.dll callbacks ...");
                SessionMonitor.Start();
                LogManager.Write(LogLevel.Info, $@"startup finished with success @{DateTime.Now}");

                LogManager.Write(LogLevel.Info, "starting the main loop ...");

                try
                {
                    // A failure to start the agent client exits with -4.
                    AgentClient.StartConnectLoop();
                }
                catch (Exception ex)
                {
                    LogManager.Write(LogLevel.Critical, "Failed to start agent client!", ex);
                    Environment.Exit(-4);
                }

                // The setter assigns both MainForm.Form and _window.
                MainWindow = new WebWindow(@"userhost", null, true, true);

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    WindowWatcher.StartWatching(0);
                }

                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    WebWindow.SetAppUsageMode(UsageMode.Normal);
                }

                // Uses _window and not MainWindow, because the getter blocks until _loopWaitHandle
                // is set below and would deadlock here.
                _window!.Activate(ActivationMode.Hidden);
                _window.OnOpenFileRequested += (s, file) => LauncherWindow.ShowLauncher();
                _window.OnOpenURLRequested += (s, url) => Browsers.OpenURL(null, url, BrowserType.Default, BrowserDisplayType.Normal, false, 0, null);
                WindowManager.OnClose += OnWindowManagerClose;

                _window.SetDefaultIcon();
                TrayMenu.InitializeMenu();

                // Releases every reader waiting in the MainWindow getter. The ping thread starts
                // only afterwards, so launcher calls made from it find the window ready.
                _loopWaitHandle.Set();

                _pingThread.Start();

                if (Configuration.Zone.Icon.Enabled)
                {
                    _window.AddNotificationIcon(Configuration.Zone.Icon.Timeout);
                }

                // Blocks the main thread until the window exits.
                _window.WaitForExit();

                // Stops the ping loop and joins it, so it is no longer using windows or the client
                // when cleanup closes them.
                _stopWaitHandle.Set();
                _pingThread.Join();
                LogManager.Write(LogLevel.Info, "Main loop finished.");

                CloseWindows();
                BrowserPopups.Close();
                AgentClient.StopClient();
                PinIconUtils.SyncPackageIcons(null);
            }
        }
        catch (Exception ex)
        {
            // An unhandled exception exits with -5. The normal path exits with 0 after the mutex
            // has been disposed.
            LogManager.Write(LogLevel.Critical, "Catched unhandled exception in program main!", ex);
            Environment.Exit(-5);
        }

        LogManager.Write(LogLevel.Info, "EXIT");
        Environment.Exit(0);
    }
}
