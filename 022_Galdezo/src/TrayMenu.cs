/*
 * Drives the tray icon menu of the shared WebWindow: it subscribes one handler to menu clicks and
 * sets which of the four actions (show, refresh, exit, workspace) are enabled from the zone
 * configuration. InitializeMenu does the subscription and a conservative first state. UpdateMenu
 * retries it until it succeeds, then recomputes every action's state on the main window's thread.
 */
using System;
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;

internal static class TrayMenu
{
    /// <summary>
    /// Set only after a successful InitializeMenu; while false, each UpdateMenu call retries
    /// initialization, so the handler is subscribed once.
    /// </summary>
    private static bool isenabled = false;

    private static void OnMenuAction(object? sender, Galdezo.WebWindow.MenuAction action)
    {
        switch (action)
        {
            case Galdezo.WebWindow.MenuAction.SHOW:
                // The branches are exclusive: on macOS in Background mode SHOW only switches back
                // to Normal mode, without opening the launcher or login window.
                if (OperatingSystem.IsMacOS() && AgentProgram.CurrentMode == OperatingMode.Background)
                {
                    AgentProgram.CurrentMode = OperatingMode.Normal;
                }
                else if (LauncherWindow.IsManagedLauncher)
                {
                    LauncherWindow.ShowLauncher();
                }
                else if (LoginWindow.IsWebLoginRequired)
                {
                    LoginWindow.RequestLoginWindow();
                }
                break;

            case Galdezo.WebWindow.MenuAction.REFRESH:
                // Refresh from the menu always queues a full refresh with the Refresh trigger.
                AgentProgram.QueueZoneRefresh(ZoneRefreshType.FullRefresh, TriggerEvent.Refresh, false);
                break;

            case Galdezo.WebWindow.MenuAction.EXIT:
                WindowManager.InvokeClose();
                break;

            case Galdezo.WebWindow.MenuAction.WORKSPACE:
                LauncherWindow.CloseWindow();
                break;
        }
    }

    /// <summary>
    /// Initialize the icon.
    /// </summary>
    internal static void InitializeMenu()
    {
        // In Hidden mode or with the icon off nothing is subscribed and isenabled stays false.
        if (AgentProgram.CurrentMode == OperatingMode.Hidden || !Configuration.Zone.Icon.Enabled)
        {
            return;
        }

        Galdezo.WebWindow.WebWindow.OnMenuAction += OnMenuAction;

        // Until UpdateMenu runs, only EXIT can be enabled; the other three actions start disabled.
        Galdezo.WebWindow.WebWindow.SetActionState(Galdezo.WebWindow.MenuAction.EXIT, Configuration.Zone.Icon.Enabled && Configuration.Zone.Icon.Exit);
        Galdezo.WebWindow.WebWindow.SetActionState(Galdezo.WebWindow.MenuAction.WORKSPACE, false);
        Galdezo.WebWindow.WebWindow.SetActionState(Galdezo.WebWindow.MenuAction.REFRESH, false);
        Galdezo.WebWindow.WebWindow.SetActionState(Galdezo.WebWindow.MenuAction.SHOW, false);

        isenabled = true;
    }

    internal static void UpdateMenu()
    {
        if (!isenabled)
        {
            InitializeMenu();
        }

        if (isenabled)
        {
            // The state change is marshalled to the main window through Invoke.
            AgentProgram.MainWindow.Invoke(UpdateStateNow);
        }
        
        void UpdateStateNow()
        {
            // EXIT needs the exit option and, when the launcher is enabled, its close option too;
            // for example, launcher on with Close false disables EXIT.
            Galdezo.WebWindow.WebWindow.SetActionState(Galdezo.WebWindow.MenuAction.EXIT,
                                                      Configuration.Zone.Icon.Enabled &&
                                                      Configuration.Zone.Icon.Exit &&
                                                      (!Configuration.Zone.Launcher.Enabled ||
                                                       Configuration.Zone.Launcher.Close));

            // WORKSPACE and REFRESH also require a zone in the agent configuration.
            Galdezo.WebWindow.WebWindow.SetActionState(Galdezo.WebWindow.MenuAction.WORKSPACE,
                                                      Configuration.Zone.Icon.Enabled &&
                                                      Configuration.Agent.Zone is not null &&
                                                      Configuration.Zone.Launcher.Close &&
                                                      Configuration.Zone.Launcher.Enabled);

            Galdezo.WebWindow.WebWindow.SetActionState(Galdezo.WebWindow.MenuAction.REFRESH,
                                                      Configuration.Zone.Icon.Enabled &&
                                                      Configuration.Agent.Zone is not null &&
                                                      Configuration.Zone.Refresh.Manual);

            // SHOW is enabled only when a managed launcher and web login both apply, although
            // OnMenuAction acts on either one alone.
            Galdezo.WebWindow.WebWindow.SetActionState(Galdezo.WebWindow.MenuAction.SHOW,
                                                      Configuration.Zone.Icon.Enabled &&
                                                      LauncherWindow.IsManagedLauncher &&
                                                      LoginWindow.IsWebLoginRequired);
        }
    }
}
