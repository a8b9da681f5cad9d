/*
 * Keeps a list of embedded browser windows, reusing one when a named target is opened again and
 * closing windows whose expiry time has passed. OpenWindow configures and navigates a window under
 * a shared lock and starts a five-second timer. Each tick closes expired windows and stops the
 * timer once no window with an expiry remains. Each ManagedWindow decides per navigation whether
 * to cancel it, hand the URL to the shell, or let it load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Timers;
using Galdezo.Agent.Shared;
using Galdezo.WebWindow;
using Galdezo.WebWindow.Utils;

internal static class WindowManager
{
    private static readonly List<ManagedWindow> Windows = new();
    private static readonly System.Timers.Timer CloseWaitTimer = new();
    private static readonly object Lock = new();

    static WindowManager()
    {
        // Interval in milliseconds: a window opened with closeAfter 12 is closed at the first tick
        // after 12 seconds, so up to about 5 seconds late.
        CloseWaitTimer.Interval = 5000;
        CloseWaitTimer.Elapsed += TimerElapsed;
    }

    private static void TimerElapsed(object? sender, EventArgs e)
    {
        lock (Lock)
        {
            // Stopping here ends the expiry checks until OpenWindow starts the timer again on its
            // next call.
            if (!HasActiveSessions(Windows))
            {
                CloseWaitTimer.Stop();
            }
        }
    }

    internal static void CloseWindow(ManagedWindow windowInfo)
    {
        // Closes the window and drops it from the list, so neither the expiry check nor the target
        // lookup sees it again.
        windowInfo.Window?.Close(true);
        Windows.Remove(windowInfo);
    }

    private static bool HasActiveSessions(List<ManagedWindow> windows)
    {
        var now = DateTime.UtcNow;
        var hasActiveSessions = false;

        // Close expired sessions
        foreach (var windowInfo in windows.ToArray())
        {
            // Windows without an expiry are neither closed here nor counted as active, so they
            // never keep the timer running.
            if (windowInfo.ExpiresAt.HasValue)
            {
                if (windowInfo.ExpiresAt.Value < now)
                {
                    windowInfo.Window?.Close(true);
                    Windows.Remove(windowInfo);
                }
                else
                {
                    hasActiveSessions = true;
                }
            }
        }

        return hasActiveSessions;
    }

    internal static void CloseAllWindows()
    {
        lock (Lock)
        {
            foreach (var windowInfo in Windows)
            {
                windowInfo.Window?.Close(true);
            }

            Windows.Clear();
        }
    }

    internal static WebWindow? OpenWindow(Uri url, string target, bool hidden, int closeAfter, string[]? trustedSchemes)
    {
        // Consider active session
        ManagedWindow? windowInfo;

        // A blank target or "none" (case ignored) always gets a new window; otherwise a window
        // with the same name and the same hidden flag is reused if one exists.
        var targetDefined = !string.IsNullOrWhiteSpace(target) && !string.Equals(target, "none", StringComparison.OrdinalIgnoreCase);

        var windowInfoCreated = false;

        lock (Lock)
        {
            if (targetDefined)
            {
                windowInfo = Windows.Find(w => w.IsIsolated == hidden && w.WindowName == target);
            }
            else
            {
                windowInfo = null;
            }

            if (!targetDefined || windowInfo == null)
            {
                windowInfo = null;
                windowInfoCreated = true;
            }

            windowInfo ??= new ManagedWindow(target, hidden);

            // Every call, including one on a reused window, replaces the expiry and the scheme
            // set: closeAfter 30 gives now plus 30 seconds, and 0 gives no expiry.
            windowInfo.ExpiresAt = closeAfter == 0 ? null : DateTime.UtcNow.AddSeconds(closeAfter);

            // Scheme matching ignores case, so "HTTP" matches "http"; null stays null, which
            // HandleNavigation treats differently from an empty set.
            windowInfo.AllowedSchemes = trustedSchemes != null ? new HashSet<string>(trustedSchemes, StringComparer.OrdinalIgnoreCase) : null;

            if (  windowInfo.Window != null)
            {
                windowInfo.Window.SetNavigationRequestHandler(windowInfo.HandleNavigation);

                windowInfo.Window.Activate(hidden ? ActivationMode.Hidden : ActivationMode.Normal);

                windowInfo.Window.OnOpenURLRequested += static (_, requestedUrl) =>
                {
                    Browsers.OpenURL(null, requestedUrl, BrowserType.Default, BrowserDisplayType.Normal);
                };

                windowInfo.Window.SetDefaultIcon();

                windowInfo.Window.Size = new Size(816, 489);
                windowInfo.Window.SetLocationCenter();

                  // The navigation runs through Invoke on the window's own thread.
                  windowInfo.Window.Invoke(() =>
                 {
                     windowInfo.Window.NavigateToUrl(url);
                 });

            }

            if (!CloseWaitTimer.Enabled)
            {
                CloseWaitTimer.Start();
            }

            // Only new windows are added, after they are configured, so a reused window is never
            // listed twice.
            if (windowInfoCreated)
            {
                Windows.Add(windowInfo);
            }

        }

        return windowInfo.Window;
    }

    internal sealed class ManagedWindow
    {
        private readonly WindowCloseBridge       m_externalJS;
        private          WebWindow? m_webWindow;
        private          DateTime?               m_closeAfter;
        private          HashSet<string>?        m_trustedSchemes;

        /// <summary>
        /// OpenWindow's hidden flag is stored as IsIsolated; the window is created before the close
        /// bridge because the bridge's base constructor takes Window.
        /// </summary>
        public ManagedWindow(string? target = null, bool active = false)
        {
            WindowName  = target;
            IsIsolated  = active;
            m_webWindow = new WebWindow("Browser",
                                       embedded: true,
                                       autoReload: false);

            m_externalJS = new WindowCloseBridge(this);
        }

        public WebWindow? Window
        {
            get => m_webWindow;
            set => m_webWindow = value;
        }

        public DateTime? ExpiresAt
        {
            get => m_closeAfter;
            set => m_closeAfter = value;
        }

        public HashSet<string>? AllowedSchemes
        {
            get => m_trustedSchemes;
            set => m_trustedSchemes = value;
        }

        /// <summary>
        /// Any scheme in this set cancels navigation at once, before AllowedSchemes is checked; the
        /// set is shared by every ManagedWindow.
        /// </summary>
        public static HashSet<string> TrustedSchemes { get; set; } = new(StringComparer.OrdinalIgnoreCase)
        {
            "file",  // Block local file access
            "vbscript", // Block vbscript
            "javascript" // Block javascript
        };

        public string? WindowName { get; }
        public bool IsIsolated { get;}

        // Navigation event handler to check for disabled schemes
        public bool HandleNavigation(string url)
        {
            // Try to parse the URL to check its scheme
            var isOpenSchemeUri = Uri.TryCreate(url, UriKind.Absolute, out var uri);

            // Check if the scheme is in the disabled list
            if (!isOpenSchemeUri || TrustedSchemes.Contains(uri!.Scheme))
            {
                // Cancel navigation for invalid URLs and disabled schemes
                return true; // Indicates the navigation was handled and should be cancelled
            }

            // Reached only for absolute URLs outside the blocklist, and returning true cancels the
            // navigation; when AllowedSchemes is null every such scheme enters this branch,
            // otherwise only the listed schemes do.
            if (AllowedSchemes?.Contains(uri!.Scheme) ?? true)
            {
                // Schemes that SchemeManager does not support are cancelled rather than passed to
                // the shell.
                if (!SchemeManager.Supported(uri!.Scheme))
                {
                    return true;
                }

                // Try to pass it to the Browser
                try
                {
                    // UseShellExecute lets the operating system pick the handler registered for
                    // the URL's scheme; an exception or a null process cancels the navigation.
                    var startInfo = new ProcessStartInfo(url)
                    {
                        UseShellExecute = true
                    };

                    using var process = Process.Start(startInfo);
                    if (process == null)
                    {
                        return true;
                    }

                    // Cancel the navigation within the WebWindow
                    return process == null;
                }
                catch (Exception)
                {
                    // Ignored, as the user might not have a browser installed
                    return true;
                }
            }

            // Reached only when AllowedSchemes is a set that lacks this scheme, so this returns
            // false and the page loads in the window; an empty set therefore keeps every
            // navigation inside.
            return AllowedSchemes == null;
        }
    }
}
