/*
 * Keeps a process-wide variable set, KnownPaths, in step with the current user's environment.
 * Start seeds it once with user, domain, account and session id plus the special-folder paths. It
 * then arms a one-shot timer whose Elapsed handler re-reads the folders through SyncVariables and
 * re-arms itself with a growing interval. When KnownPaths.Set reports a non-empty set, the handler
 * refreshes pin icons if one of the app's own folders is in it, and it refetches agent data in
 * every such case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Galdezo.Agent.Shared;
using Galdezo.Logger;

/// <summary>
/// Various background tasks that run periodically.
/// </summary>
internal static class SessionMonitor
{
    /// <summary>
    /// One-shot timer: with AutoReset off it fires once per arming, so the Elapsed handler must set
    /// Enabled again to keep the cycle going; Start replaces this Interval before the first arming.
    /// </summary>
    private static readonly System.Timers.Timer backgroundtimer = new System.Timers.Timer()
    {
        AutoReset = false,
        Enabled = false,
        Interval = 1000
    };
    /// <summary>
    /// Counts completed ticks and picks the next delay: ticks 0–59 re-arm at 2 s, 60–74 at 60 s,
    /// and 75 onward hourly. After Start the folders are therefore rechecked about every 2 s for
    /// two minutes, then every minute for fifteen minutes, then every hour.
    /// </summary>
    private static int backgroundcounter = 0;

    internal static readonly VariableSet KnownPaths = new VariableSet();

    /// <summary>
    /// Start background timers.
    /// </summary>
    internal static void Start()
    {
        // Process identity values, passed only to the first SyncVariables call; the timer's calls
        // pass null.
        Dictionary<string, string> privatevariables = new Dictionary<string, string>(4)
        {
            [VarNames.USER] = Environment.UserName,
            [VarNames.DOMAIN] = Environment.UserDomainName,
            [VarNames.ACCOUNT] = Environment.UserName,
            [VarNames.SESSION_ID] = System.Diagnostics.Process.GetCurrentProcess().GetSessionId().ToString()
        };

        backgroundtimer.Elapsed += (sender, e) =>
        {
            // Returning here skips the re-arm at the end, so once shutdown is signaled the timer
            // stops for good.
            if (AgentProgram.IsShutdownSignaled)
            {
                return;
            }

            HashSet<string> locations = SyncVariables(null);

            // A non-empty result from KnownPaths.Set triggers the refresh work; an empty one only
            // re-arms the timer.
            if (locations.Count > 0)
            {
                if (locations.Contains(AppLocation.GALDEZO_FOLDER) ||
                    locations.Contains(AppLocation.CONFIG_FOLDER) ||
                    locations.Contains(AppLocation.LOG_FOLDER))
                {
                    LogManager.Write(LogLevel.Info, "Galdezo folder has changed");
                    PinIconUtils.RefreshIcons();
                }

                LogManager.Write(LogLevel.Info, "Folder locations have changed");
                AgentClient.FetchAgentData();
            }

            if (backgroundcounter < 60)
            {
                backgroundtimer.Interval = 2000;
            }
            else if (backgroundcounter < 75)
            {
                backgroundtimer.Interval = 60000;
            }
            else
            {
                backgroundtimer.Interval = 3600000;
            }

            backgroundcounter++;
            backgroundtimer.Enabled = true;
        };

        // The first tick fires 2 s after this, while the initial SyncVariables call below runs on
        // the calling thread.
        backgroundtimer.Interval = 2000;
        backgroundtimer.Enabled = true;

        // Only this call carries user, domain, account and session id into KnownPaths.
        SyncVariables(privatevariables);
    }

    /// <summary>
    /// Sync process variables and SPECIAL_FOLDER variables.
    /// </summary>
    /// <param name="private_vars">An additional list of private variables to apply.</param>
    /// <returns>A HashSet containing all invalidated SPECIAL_FOLDER variables.</returns>
    private static HashSet<string> SyncVariables(Dictionary<string, string>? private_vars = null)
    {
        // Holds the ApplicationData path; it is reused below for the Windows TEMP_DEVICE folder.
        string localappdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);

        // The private entries are copied first, so a folder key with the same name overwrites
        // them.
        Dictionary<string, string> foldervars = new Dictionary<string, string>(private_vars ?? new Dictionary<string, string>())
        {
            [VarNames.SPECIAL_FOLDER_USERPROFILE] = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify),
            [VarNames.SPECIAL_FOLDER_APPDATA] = localappdata,
            [VarNames.SPECIAL_FOLDER_LOCALAPPDATA] = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            [VarNames.SPECIAL_FOLDER_DESKTOP] = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify),
            [VarNames.SPECIAL_FOLDER_FAVORITES] = Environment.GetFolderPath(Environment.SpecialFolder.Favorites, Environment.SpecialFolderOption.DoNotVerify),
            [VarNames.SPECIAL_FOLDER_MYDOCS] = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify),
            [VarNames.SPECIAL_FOLDER_SENDTO] = Environment.GetFolderPath(Environment.SpecialFolder.SendTo, Environment.SpecialFolderOption.DoNotVerify),
            [VarNames.SPECIAL_FOLDER_STARTMENU] = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu, Environment.SpecialFolderOption.DoNotVerify),
            [VarNames.SPECIAL_FOLDER_STARTUP] = Environment.GetFolderPath(Environment.SpecialFolder.Startup, Environment.SpecialFolderOption.DoNotVerify),
            [VarNames.SPECIAL_FOLDER_PROGRAMS] = Environment.GetFolderPath(Environment.SpecialFolder.Programs, Environment.SpecialFolderOption.DoNotVerify),
            [VarNames.SPECIAL_FOLDER_TEMP] = Path.GetTempPath()
        };

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            foldervars[VarNames.SPECIAL_FOLDER_TEMP_DEVICE] = Path.Combine(localappdata, AppLocation.TEMP_DEVICE);
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // On macOS both app-data variables become <profile>/Library/Application Support, which
            // relies on USERPROFILE having been filled in above.
            foldervars[VarNames.SPECIAL_FOLDER_APPDATA] = foldervars[VarNames.SPECIAL_FOLDER_LOCALAPPDATA] = Path.Combine(foldervars[VarNames.SPECIAL_FOLDER_USERPROFILE], "Library/Application Support");
            foldervars[VarNames.SPECIAL_FOLDER_MYDOCS] = Path.Combine(foldervars[VarNames.SPECIAL_FOLDER_USERPROFILE], VarNames.SPECIAL_FOLDER_MYDOCS);
        }

        // Names are compared case-insensitively; the returned set is what the timer handler
        // inspects.
        return KnownPaths.Set(foldervars, StringComparer.OrdinalIgnoreCase);
    }
}
