/*
 * Opens a URL for a deploy context in one of several ways. OpenInBrowser is the entry point.
 * Hidden requests go to the agent first, with a plain HTTP GET as the fallback. Galdezo-type
 * requests go to the agent. Everything else goes to a Windows path or a Unix path. On Windows,
 * GetBrowserType and GetRegistryEntry turn the configuration into a LaunchCommand built from a
 * registry shell command. When tabs are off, an already running iexplore window is reused where
 * one is found. The Unix path shells out to `open`, and both platform paths first reject anything
 * that is not an absolute http or https address.
 */
using System;
using Galdezo.Deploy;
using Galdezo.Deploy.Process;
using System.Diagnostics;
using System.Net;
using Galdezo.Logger;
using System.Text.RegularExpressions;
using SHDocVw;

internal static class BrowserLauncher
{

    /// <summary>
    /// Holds an executable and an argument string parsed from a registry command line, optionally
    /// prefixed with a value used to route the request into an already running browser process.
    /// </summary>
    private class LaunchCommand
    {
        public string Executable { get; private set; }
        public string Arguments { get; private set; }

        private static readonly Regex ArgRegex = new Regex("((\"[^\"]*\")|([^ ])+)", RegexOptions.Compiled);

        /// <summary>
        /// Parses a commandline into a `LaunchCommand` object and tries to
        /// delegate tab requests to other processes. If they aren't available
        /// then it will continue to open a new window.
        /// </summary>
        /// <param name="cmd">
        /// commandline to parse without the URL suffix. This is retrieved from the registry
        /// </param>
        /// <param name="tabsOk">
        /// Whether or not this commandline supports opening tabs
        /// </param>
        /// <param name="m">
        /// When set, this parameter can be use to delegate opening tabs
        /// to other processes. When empty, the value is guessed from the executable.
        /// </param>
        public LaunchCommand(string cmd, bool tabsOk, string m = null)
        {
            // Executable is the first element of the split result, and Arguments is every later
            // element joined with single spaces.
            var _args = ArgRegex.Split(cmd);
            Executable = _args[0];
            Arguments = String.Join(" ", _args, 1, _args.Length - 1);
            // The prefix is only applied when tabs are requested; otherwise the registry command
            // is kept as parsed.
            if (tabsOk) {
                if (string.IsNullOrEmpty(m)) {
                    m = GuessIfMatchesMagicProcessNamingSchema();
                }
                // Callers in GetRegistryEntry pass an explicit prefix for every named browser
                // type, so the guess only runs for the user-choice and plain http fallback
                // commands. If the guess also yields null, Arguments stays unchanged.
                if (!string.IsNullOrEmpty(m)) {

                    PrependArgument(m);

                    // The "-nomerge" removal runs after the prefix is prepended and matches the
                    // executable case-insensitively. For example, "Browser" with "-nomerge {0}"
                    // becomes "Browser  {0}".
                    if (Executable.ToLower().Contains("iexplore")) {
                        Arguments = Arguments.Replace("-nomerge", "");
                    }
                }
            }
        }

        /// <summary>
        /// Some browsers like Internet Explorer, Mozilla Fire Fox and Google Chrome
        /// support opening tabs. When trying to delegate tab opening to an actually
        /// running instance Galdezo currently has to cheat and set specific process names.
        /// 
        /// This function guesses what process name to set provided the given browser
        /// understands this syntax.
        /// </summary>
        /// <returns>the process name string to be prepended to args or null if the <seealso cref="LaunchCommand.Executable"/> didn't match anything understood</returns>
        private string GuessIfMatchesMagicProcessNamingSchema()
        {
            // Matching is a case-insensitive substring test checked in the order shown, so the
            // first browser name found in the path decides the result.
            var lc = Executable.ToLower();

            if (lc.Contains("chrome")) {
                return "Browser";
            } else if (lc.Contains("iexplore")) {
                return "Browser iexplore";
            } else if (lc.Contains("opera")) {
                return "Browser";
            } else if (lc.Contains("safari")) {
                // Safari doesn't open in tabs, and always appends on the end,
                // thus the previous window has to be closed to prevent a cluster of windows
                return null;
            } else if (lc.Contains("firefox")) {
                return "Firefox";
            } else if (lc.Contains("float")) {
                return "Float";
            }

            return null;
        }

        /// <summary>
        /// Prepends the given value to the arguments unless they already contain it
        /// </summary>
        /// <param name="v">value to prepend</param>
        public void PrependArgument(string v)
        {
            // A null or empty argument string is replaced outright, so no leading space is added.
            if (Arguments == null || Arguments.Length == 0) {
                Arguments = v;
                return;
            }

            // The check is a case-insensitive substring test, so v is skipped whenever it appears
            // anywhere in Arguments, even inside a longer word. For example, prepending "Browser"
            // to "-nomerge {0}" gives "Browser -nomerge {0}", but calling it again leaves that
            // string unchanged.
            if (Arguments.ToLower().Contains(v.ToLower())) {
                return;
            }

            Arguments = v + " " + Arguments;
        }

    }

    internal static void OpenInBrowser(DeployContext context, string url, BrowserType browserType, BrowserDisplayType browserDisplayType, bool doTabs = false, int timeout = 0)
    {
        // A hidden request never reaches the browser-specific code below: it returns after the
        // agent handles it or after the HTTP fallback completes.
        if (browserDisplayType == BrowserDisplayType.Hidden) {

            // The agent gets the first chance; only when it reports false does this method fetch
            // the URL itself.
            if (Galdezo.Deploy.Agent.agent.OpenUrl(context, url, null, true, timeout))
                return;

            // The fallback sends a GET with the current user's credentials, follows redirects and
            // accepts gzip. The response and stream are disposed without reading the body, and any
            // exception from GetResponse propagates to the caller.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.AutomaticDecompression = DecompressionMethods.GZip;
            req.UseDefaultCredentials = true;
            req.AllowAutoRedirect = true;
            req.KeepAlive = false;
            using (var resp = req.GetResponse()) {
                using (resp.GetResponseStream()) {
                    return;
                }
            }
        }

        // The agent's return value is ignored here, so an agent failure on a non-hidden request
        // does not fall back to a system browser.
        if (browserType == BrowserType.Galdezo) {
            Galdezo.Deploy.Agent.agent.OpenUrl(context, url, null, false, timeout);
        } else if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
            NTOpenWithBrowser(context, url, browserType, browserDisplayType, doTabs);
        } else {
            UnixOpenWithBrowser(context, url, browserType, browserDisplayType);
        }
    }

    /// <summary>
    /// Returns a LaunchCommand for the requested browser, or null when no usable registry entry is
    /// found. Each lookup sits in its own try block: a missing key makes OpenSubKey return null,
    /// the resulting exception is swallowed, and the next candidate is tried. Every named type that
    /// fails, and Default, ends with the user's http choice and then the generic http handler.
    /// </summary>
    private static LaunchCommand GetRegistryEntry(BrowserType browserType, bool supportsTab = false) {
        switch (browserType) {
            case BrowserType.Default:
                break;

            case BrowserType.Chrome:
                try {
                    using (var p = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("ChromeHTML\\shell\\open\\command", false)) {
                        return new LaunchCommand(p.GetValue(null).ToString(), supportsTab, "Browser chrome");
                    }
                } catch {
                    /* fail silently */
                }
                break;

            case BrowserType.InternetExplorer:

                try {
                    using (var p = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("IE.AssocFile.HTML\\shell\\open\\command", false)) {
                        return new LaunchCommand(p.GetValue(null).ToString(), supportsTab, "Browser");
                    }
                } catch {
                    // fail silently
                }

                break;

            // Three Firefox keys are tried in order, and the first one whose default value can be
            // read wins.
            case BrowserType.Firefox:

                try {
                    using (var p = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("FirefoxHTML\\shell\\open\\command", false)) {
                        return new LaunchCommand(p.GetValue(null).ToString(), supportsTab, "Browser");

                    }
                } catch {
                    // fail silently
                }

                try {
                    using (var p = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("FirefoxURL\\shell\\open\\command", false)) {
                        return new LaunchCommand(p.GetValue(null).ToString(), supportsTab, "Browser");
                    }
                } catch {
                    // fail silently
                }

                try {
                    using (var p = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("FirefoxHTML-308046B0AF4A39CB\\shell\\open\\command", false)) {
                        return new LaunchCommand(p.GetValue(null).ToString(), supportsTab, "Browser");
                    }
                } catch {
                    /* fail silently */
                }
                break;

            case BrowserType.Opera:
                try {
                    using (var p = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("Opera.Protocol\\shell\\open\\command", false)) {
                        return new LaunchCommand(p.GetValue(null).ToString(), supportsTab, "Browser opera");
                    }
                } catch {
                    /* fail silently */
                }
                break;

            case BrowserType.Edge:

                try {
                    using (var p = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"AppXq0fevzme2pys62n3e0fbqa7peapykr8v\shell\open\command", false)) {
                        return new LaunchCommand(p.GetValue(null).ToString(), supportsTab, "Browser msedge");
                    }
                } catch {
                    // fail silently
                }

                try {
                    using (var p = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"Applications\microsoft-edge.exe\shell\open\command", false)) {
                        // This fallback only checks that the key has a default value, then returns
                        // the bare "msedge" command with tabs off and no prefix, whatever
                        // supportsTab says.
                        if (p.GetValue(null) != null)
                            return new LaunchCommand("msedge", false, null);
                    }
                } catch {
                    // fail silently
                }

                break;
        }

        try {
            // The per-user http choice gives a ProgId, whose open command is then read from
            // HKEY_CLASSES_ROOT. No prefix is passed, so LaunchCommand guesses one from the
            // executable when tabs are on.
            using (var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"software\microsoft\windows\shell\associations\urlassociations\http\userchoice")) {
                var progId = (string)rk.GetValue("Progid");
                if (progId != null) {
                    using (var p = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(progId + "\\shell\\Open\\command", false)) {
                        return new LaunchCommand(p.GetValue(null).ToString(), supportsTab);
                    }
                }
            }
        } catch { }

        try {
            using (var p = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("http\\shell\\open\\command", false)) {
                return new LaunchCommand(p.GetValue(null).ToString(), supportsTab);
            }
        } catch {
            /* fail silently */
        }

        return null;
    }

    /// <summary>
    /// Maps the configured browser name to a BrowserType, defaulting when there is no config, the
    /// name is blank or nothing matches. Each test is a case-insensitive prefix comparison against
    /// the literal text shown, including the ^ and $ characters. Both "^Edge$" and "^Edgium$" map
    /// to Edge.
    /// </summary>
    internal static BrowserType GetBrowserType(DeployContext context)
    {
        var config = context.Browser;

        if (config == null || string.IsNullOrWhiteSpace(context.Browser.Name))
            return BrowserType.Default;

        if (context.Browser.Name.StartsWith("^Default$", StringComparison.OrdinalIgnoreCase))
            return BrowserType.Default;

        if (context.Browser.Name.StartsWith("^IE$", StringComparison.OrdinalIgnoreCase))
            return BrowserType.InternetExplorer;

        if (context.Browser.Name.StartsWith("^Chrome$", StringComparison.OrdinalIgnoreCase))
            return BrowserType.Chrome;

        if (context.Browser.Name.StartsWith("^FireFox$", StringComparison.OrdinalIgnoreCase))
            return BrowserType.Firefox;

        if (context.Browser.Name.StartsWith("^Edge$", StringComparison.OrdinalIgnoreCase)
                || context.Browser.Name.StartsWith("^Edgium$", StringComparison.OrdinalIgnoreCase))
            return BrowserType.Edge;

        if (context.Browser.Name.StartsWith("^Opera$", StringComparison.OrdinalIgnoreCase))
            return BrowserType.Opera;

        return BrowserType.Default;
    }

    /// <summary>
    /// Tries to show the URL in an iexplore window that is already open, returning true once a
    /// window has been navigated. It makes two passes over ShellWindows. The first, used only when
    /// the configured name starts with "iexplore", looks for a window tied to the configured
    /// process ID. The second takes any iexplore window. Any exception is logged and yields false.
    /// </summary>
    private static bool OpenInExistingIE(DeployContext context, string url)
    {
        try {
            var config = context.Browser;
            ShellWindows shellWindows = new ShellWindows();

            if (config != null && config.Name.StartsWith("iexplore", StringComparison.OrdinalIgnoreCase)) {
                LogManager.Write(LogLevel.Verbose, "User has configured ID to be {0}", config.ID);
                try {
                    // A window matches when its process ID, or the value QueryProcessProperty
                    // returns for it, equals either the configured ID or the value returned for
                    // the configured ID. An exception in this pass is only logged, and the general
                    // search below still runs.
                    uint ConfiguredParentId = ProcessHelper.QueryProcessProperty((uint)config.ID);
                    foreach (SHDocVw.WebBrowser Window in shellWindows) {
                        NativeCredentialMethods.GetWindowThreadProcessId(new IntPtr(Window.HWND), out uint CurrentId);
                        uint CurrentParentId = ProcessHelper.QueryProcessProperty(CurrentId);
                        if (config.ID == CurrentId || config.ID == CurrentParentId
                                || ConfiguredParentId == CurrentId || ConfiguredParentId == CurrentParentId) {
                            LogManager.Write(LogLevel.Verbose, "Found a match by HWND");
                            Window.Navigate2(url, 0x800, Type.Missing, Type.Missing, Type.Missing);
                            Window.Visible = true;
                            LogManager.Write(LogLevel.Verbose, "Completed");
                            return true;
                        }
                    }
                } catch (Exception exc) {
                    LogManager.Write(LogLevel.Verbose, "exception: {0}", exc.ToString());
                }
            }

            SHDocVw.WebBrowser maxedCandidate = null;

            // The first iexplore window becomes the candidate, and each later visible one replaces
            // it. So the last visible window wins, or the first window if none is visible.
            // GetProcessById throws if the process has already exited, which aborts the whole
            // search through the outer catch.
            foreach (SHDocVw.WebBrowser Window in shellWindows) {
                NativeCredentialMethods.GetWindowThreadProcessId(new IntPtr(Window.HWND), out uint CurrentId);

                using (var proc = System.Diagnostics.Process.GetProcessById((int)CurrentId)) {
                    if (!proc.ProcessName.StartsWith("iexplore", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (maxedCandidate == null || Window.Visible) {
                        LogManager.Write(LogLevel.Verbose, "Found a candidate ({0},{1})", Window.HWND, CurrentId);
                        maxedCandidate = Window;
                    }
                }
            }

            if (maxedCandidate != null) {
                LogManager.Write(LogLevel.Verbose, "Winidow handle according to ShellWindows window {0}", maxedCandidate.HWND);
                maxedCandidate.Navigate2(url, 0x800, Type.Missing, Type.Missing, Type.Missing);
                maxedCandidate.Visible = true;
                LogManager.Write(LogLevel.Verbose, "Navigation completed");

                LogManager.Write(LogLevel.Verbose, "Attempting do focus window");

                var hWnd = new IntPtr(maxedCandidate.HWND);
                // A minimized window is restored, and any other window is shown, before it is
                // brought to the foreground.
                bool result = NativeCredentialMethods.ShowWindow(
                    hWnd,
                    NativeCredentialMethods.IsIconic(hWnd) ? NativeCredentialMethods.SW_RESTORE : NativeCredentialMethods.SW_SHOW
                );

                NativeCredentialMethods.SetForegroundWindow(hWnd);

                if (result) {
                    LogManager.Write(LogLevel.Verbose, "Focus succeeded");
                } else {
                    LogManager.Write(LogLevel.Error, "Could not focus window {0}", maxedCandidate.HWND);
                }

                // True is returned once navigation has happened, even when focusing the window
                // failed.
                return true;
            }

            LogManager.Write(LogLevel.Verbose, "No match");
        } catch (Exception exc) {
            LogManager.Write(LogLevel.Verbose, "IE seek exception: {0}", exc.ToString());
        }

        return false;
    }

    /// <summary>
    /// Accepts only absolute http or https URIs; anything else, including an unparsable string,
    /// throws ArgumentException naming the url parameter.
    /// </summary>
    private static void RequireWebAddress(string url)
    {
        Uri uri;
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException("Not a web address: " + url, "url");
    }

    private static void NTOpenWithBrowser(DeployContext context, string url, BrowserType browserType, BrowserDisplayType browserDisplayType, bool doTabs = false)
    {
        RequireWebAddress(url);

        // Literal "{0}" and "{1}" sequences in the URL become percent-encoded braces before the
        // URL is placed into a command template.
        url = url.Replace("{0}", "%7b0%7d").Replace("{1}", "%7b1%7d");

        if (browserType == BrowserType.Default)
            browserType = GetBrowserType(context);

        var config = GetRegistryEntry(browserType, doTabs);

        // An existing iexplore window is only reused when tabs are not requested, and only for IE.
        // IE is chosen either by the resolved browser type with a browser config present, or by a
        // registry command that runs iexplore.
        if (!doTabs) {
            if ((browserType == BrowserType.InternetExplorer && context.Browser != null) || (config != null && config.Executable.Contains("iexplore"))) {
                if (OpenInExistingIE(context, url))
                    return;
            }
        }

        // The registry command is used only when its arguments hold a "{0}" placeholder. The URL
        // is substituted there with double quotes percent-encoded, so it cannot end the
        // surrounding quoting. Otherwise, or if that start throws, the URL itself is handed to
        // Process.Start.
        if (config != null && config.Arguments.Contains("{0}")) {
            try {
                var info = new ProcessStartInfo(config.Executable, config.Arguments.Replace("{0}", url.Replace("\"", "%22")));
                LogManager.Write(LogLevel.Verbose, "Start process {0} {1}", info.FileName, info.Arguments);
                using (System.Diagnostics.Process.Start(info)) {
                    // NOOP
                }
            } catch {
                // Backup method, in case of fail
                LogManager.Write(LogLevel.Verbose, "Start process {0}", url);
                using (System.Diagnostics.Process.Start(url)) {
                    // NOOP
                }
            }
        } else {
            LogManager.Write(LogLevel.Verbose, "Start process {0}", url);
            using (System.Diagnostics.Process.Start(url)) {
                // NOOP
            }
        }
    }

    /// <summary>
    /// On Unix, the URL is always launched through the `open` command. For Safari, Firefox, Chrome
    /// and Opera it first runs `open -a &lt;app&gt;` and waits. An exit code of zero ends the
    /// method, while a non-zero code or an exception falls back to a plain `open &lt;url&gt;`. Any
    /// other browser type skips straight to the fallback, because Arguments is still null.
    /// </summary>
    private static void UnixOpenWithBrowser(DeployContext context, string url, BrowserType browserType, BrowserDisplayType browserDisplayType)
    {
        RequireWebAddress(url);
        // The URL is wrapped in double quotes, and any quotes inside it are encoded as %22, so it
        // reaches `open` as one argument.
        var quotedUrl = "\"" + url.Replace("\"", "%22") + "\"";
        var info = new ProcessStartInfo();
        info.FileName = "open";
        if (browserType == BrowserType.Safari) {
            info.Arguments = "-a Safari " + quotedUrl;
        } else if (browserType == BrowserType.Firefox) {
            info.Arguments = "-a Firefox " + quotedUrl;
        } else if (browserType == BrowserType.Chrome) {
            info.Arguments = "-a Chrome " + quotedUrl;
        } else if (browserType == BrowserType.Opera) {
            info.Arguments = "-a Opera " + quotedUrl;
        }
        if (info.Arguments != null) {
            try {
                using (var p = System.Diagnostics.Process.Start(info)) {
                    p.WaitForExit();
                    if (p.ExitCode == 0) {
                        return;
                    }
                }
            } catch {
                // fail silently
            }
        }
        // The fallback is not waited on, and an exception from this start propagates to the
        // caller.
        info.Arguments = quotedUrl;
        using (System.Diagnostics.Process.Start(info)) {
            // NOOP
        }
    }
}
