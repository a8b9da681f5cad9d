using Galdezo.Logger;
using Galdezo.Vfs;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Galdezo.Agent.Shared {

    public static class Browsers {

        private static readonly HttpClient sShellHttpClient;
        private static readonly SocketsHttpHandler sShellHttpHandler;
        static Browsers() {
            sShellHttpHandler = new SocketsHttpHandler {
                MaxConnectionsPerServer = 4,
                SslOptions = {
                    EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls11 |
                                              System.Security.Authentication.SslProtocols.Tls12 |
                                              System.Security.Authentication.SslProtocols.Tls13
                },
                AutomaticDecompression = DecompressionMethods.All,
                PooledConnectionLifetime = TimeSpan.FromMinutes(15),
                AllowAutoRedirect = true
            };
            sShellHttpClient = new HttpClient(sShellHttpHandler);
        }

        public static BrowserLaunchInfo GetLaunchInfo(BrowserType type, bool privateMode, bool useFallback = true) {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                if (type == BrowserType.InternetExplorer) {
                    try {
                        using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"IE.AssocFile.HTM\shell\open\command", false))
                            return new BrowserLaunchInfo(key.GetValue(null).ToString(), privateMode, "-private", true);
                    } catch {
                    }
                }

                if (type == BrowserType.Firefox) {
                    try {
                        using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"FirefoxURL\shell\open\command", false))
                            return new BrowserLaunchInfo(key.GetValue(null).ToString(), privateMode, "-private", true);
                    } catch {
                    }
                    try {
                        using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"WaterfoxURL-4S4R7LDXBIU555JAYCN62G2DMY\shell\open\command", false))
                            return new BrowserLaunchInfo(key.GetValue(null).ToString(), privateMode, "-private", true);
                    } catch {
                    }
                    try {
                        using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"ChangeDefaultFirefoxURL\shell\open\command", false))
                            return new BrowserLaunchInfo(key.GetValue(null).ToString(), privateMode, "-private", true);
                    } catch {
                    }
                }

                if (type == BrowserType.Chrome) {
                    try {
                        using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"ChromeHTML\shell\open\command", false))
                            return new BrowserLaunchInfo(key.GetValue(null).ToString(), privateMode, "--incognito", true);
                    } catch {
                    }
                }

                if (type == BrowserType.Opera) {
                    try {
                        using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"Opera.HTML\shell\open\command", false))
                            return new BrowserLaunchInfo(key.GetValue(null).ToString(), privateMode, "--private", true);
                    } catch {
                    }
                }

                if (type == BrowserType.Edge) {
                    try {
                        using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"AppXq0fevzme2pys62n3e0fbqa7peapykr8v\Application", false))
                            return new BrowserLaunchInfo(key.GetValue(null).ToString(), privateMode, "--inprivate", true);
                    } catch {
                    }
                    try {
                        using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"MSEdgeHTM", false)) {
                            if (key.GetValue(null) != null)
                                return new BrowserLaunchInfo("MicrosoftEdge.exe", false, null, false);
                        }
                    } catch {
                    }
                }

                if (useFallback) {
                    try {
                        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice")) {
                            var progId = key.GetValue("ProgId") as string;
                            if (progId != null) 
                                using (RegistryKey cmd = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command", false))
                                    return new BrowserLaunchInfo(cmd.GetValue(null).ToString(), privateMode, null, false);
                        }
                    } catch {
                    }
                    try {
                        using (RegistryKey cmd = Registry.ClassesRoot.OpenSubKey(@"LegacyHttpProtocol\shell\open\command", false))
                            return new BrowserLaunchInfo(cmd.GetValue(null).ToString(), privateMode, null, false);
                    } catch {
                    }
                }

            } else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) {
                if (type == BrowserType.Firefox) {
                    try {
                        var path = VfsFile.Open("/Applications/Firefox.app", null);
                        if (path.Exists)
                            return new BrowserLaunchInfo(path.FullName, "-foreground", privateMode, "-private-window", false);
                    } catch {
                    }
                } else if (type == BrowserType.Chrome) {
                    try {
                        var path = VfsFile.Open("/Applications/Google Chrome.app", null);
                        if (path.Exists)
                            return new BrowserLaunchInfo(path.FullName, "-foreground", privateMode, "--incognito", false);
                    } catch {
                    }
                } else if (type == BrowserType.Edge) {
                    try {
                        var path = VfsFile.Open("/Applications/Microsoft Edge.app", null);
                        if (path.Exists)
                            return new BrowserLaunchInfo(path.FullName, "-foreground", privateMode, "--inprivate", false);
                    } catch {
                    }
                } else if (type == BrowserType.Opera) {
                    try {
                        var path = VfsFile.Open("/Applications/Opera.app", null);
                        if (path.Exists)
                            return new BrowserLaunchInfo(path.FullName, "-foreground", privateMode, "--private", false);
                    } catch {
                    }
                } else if (type == BrowserType.Safari) {
                    if (VfsFile.Open("/Applications/Safari.app", null).Exists)
                        return new BrowserLaunchInfo("/Applications/Safari.app", "--new", false);
                }

                if (useFallback)
                    return new BrowserLaunchInfo("/Applications/Safari.app", "-foreground", false);
            }
            return null;
        }
        static readonly Regex sCmdArgsRgx = new Regex(@"(?<="")[^""]*(?="")|[^""\s]+", RegexOptions.Compiled);

        private static bool _TryGetWebUri(string url, out Uri uri) {
            return Uri.TryCreate(url, UriKind.Absolute, out uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        public sealed class BrowserLaunchInfo {
            public string ProcessPath { get; private set; }
            public string Arguments { get; private set; }

            private string _GetPrivateArgument() {
                var name = ProcessPath.ToLowerInvariant();
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                    if (name.Contains("chrome"))
                        return "--incognito";
                    if (name.Contains("firefox"))
                        return "-private";
                    if (name.Contains("iexplor"))
                        return "--incognito";
                    if (name.Contains("msedge"))
                        return null;
                    if (name.Contains("opera"))
                        return "--private";
                    if (name.Contains("vivaldi"))
                        return "--incognito";
                } else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) {
                    if (name.Contains("chrome"))
                        return "--incognito";
                    if (name.Contains("firefox"))
                        return "-private";
                    if (name.Contains("edge"))
                        return "-private";
                    if (name.Contains("vivaldi"))
                        return "--incognito";
                }

                return null;
            }

            public void AddArgument(string argument) {
                if (Arguments == null || Arguments.Length == 0) {
                    Arguments = argument;
                    return;
                }
                if (Arguments.ToLowerInvariant().Contains(argument.ToLowerInvariant()))
                    return;
                Arguments = argument + " " + Arguments;
            }

            public BrowserLaunchInfo(string path, string args, bool privateMode, string privateArgument = null, bool verifyPath = false) {
                ProcessPath = path;
                Arguments = args ?? "";

                if (verifyPath) {
                    if ((!File.Exists(ProcessPath)) && (!Directory.Exists(ProcessPath)))
                        throw new FileNotFoundException("Path to browser not found");
                }

                if (privateMode) {
                    if (string.IsNullOrEmpty(privateArgument))
                        privateArgument = _GetPrivateArgument();
                    if (!string.IsNullOrEmpty(privateArgument)) {
                        AddArgument(privateArgument);
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                            if (ProcessPath.ToLowerInvariant().Contains("ie4uinit"))
                                Arguments = Arguments.Replace("file:///", "");
                    }
                }
            }
            public BrowserLaunchInfo(string cmd, bool privateMode, string privateArgument = null, bool verifyPath = false) {
                var tmp = sCmdArgsRgx.Split(cmd);
                if (tmp.Length == 0)
                    throw new ArgumentException("Invalid launch config!", nameof(cmd));
                if (tmp[0].Length > 1 && tmp[0][0] == '"' && tmp[0][tmp[0].Length - 1] == '"')
                    ProcessPath = tmp[0].Substring(1, tmp[0].Length - 1 - 1);
                else
                    ProcessPath = tmp[0];

                Arguments = string.Join(" ", tmp, 1, tmp.Length - 1);

                if (verifyPath) {
                    if ((!File.Exists(ProcessPath)) && (!Directory.Exists(ProcessPath)))
                        throw new FileNotFoundException("Path to browser not found");
                }

                if (privateMode) {
                    if (string.IsNullOrEmpty(privateArgument))
                        privateArgument = _GetPrivateArgument();
                    if (!string.IsNullOrEmpty(privateArgument)) {
                        AddArgument(privateArgument);
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                            if (ProcessPath.ToLowerInvariant().Contains("ie4uinit"))
                                Arguments = Arguments.Replace("file:///", "");
                    }
                }
            }
        }

        public static BrowserType GetCurrentBrowser(EnvironmentContext context) {
            var filename = context?.Process?.Name;
            if (string.IsNullOrWhiteSpace(filename))
                return BrowserType.Default;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                if (filename.StartsWith("rundll32", StringComparison.OrdinalIgnoreCase))
                    return BrowserType.Default;
                if (filename.StartsWith("iexplor", StringComparison.OrdinalIgnoreCase))
                    return BrowserType.InternetExplorer;
                if (filename.StartsWith("chrome", StringComparison.OrdinalIgnoreCase))
                    return BrowserType.Chrome;
                if (filename.StartsWith("firefox", StringComparison.OrdinalIgnoreCase))
                    return BrowserType.Firefox;
                if (filename.StartsWith("ApplicationFrameHost", StringComparison.OrdinalIgnoreCase) || filename.StartsWith("MicrosoftEdgeCP", StringComparison.OrdinalIgnoreCase))
                    return BrowserType.Edge;
                if (filename.StartsWith("opera", StringComparison.OrdinalIgnoreCase))
                    return BrowserType.Opera;

            } else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) {
                if (filename.StartsWith("rundll32", StringComparison.OrdinalIgnoreCase))
                    return BrowserType.Default;
                if (filename.Contains("IEInstall", StringComparison.OrdinalIgnoreCase))
                    return BrowserType.Default;
                if (filename.StartsWith("chrome", StringComparison.OrdinalIgnoreCase))
                    return BrowserType.Chrome;
                if (filename.StartsWith("firefox", StringComparison.OrdinalIgnoreCase))
                    return BrowserType.Firefox;
                if (filename.StartsWith("edge", StringComparison.OrdinalIgnoreCase))
                    return BrowserType.Edge;
                if (filename.StartsWith("opera", StringComparison.OrdinalIgnoreCase) || filename.StartsWith("opera", StringComparison.OrdinalIgnoreCase))
                    return BrowserType.Opera;
                if (filename.StartsWith("safari", StringComparison.OrdinalIgnoreCase) || filename.StartsWith("Tunnel", StringComparison.OrdinalIgnoreCase))
                    return BrowserType.Safari;
            }

            return BrowserType.Default;
        }

        public static void OpenURL(
            EnvironmentContext context,
            string url, BrowserType type, BrowserDisplayType display, bool privateMode = false,
            int closeAfter = 0, string trustedSchemes = null
        ) {
            url = url.Replace("%23", "#").Replace("%3a", ":");

            if (type == BrowserType.Default)
                type = GetCurrentBrowser(context);

            if (type == BrowserType.Galdezo) {
                var startInfo = new ProcessStartInfo(Galdezo.Agent.Config.Configuration.BrowserPath);
                startInfo.ArgumentList.Add("/open");
                startInfo.ArgumentList.Add(url);
                if (display == BrowserDisplayType.Hidden)
                    startInfo.ArgumentList.Add("/hidden");
                if (closeAfter > 0) {
                    startInfo.ArgumentList.Add("/close-after");
                    startInfo.ArgumentList.Add(closeAfter.ToString());
                }
                if (trustedSchemes != null) {
                    startInfo.ArgumentList.Add("/trusted-schemes");
                    startInfo.ArgumentList.Add(trustedSchemes);
                } else
                    startInfo.ArgumentList.Add("/no-trust");

                try {
                    using (var p = Process.Start(startInfo)) {
                        if (p != null)
                            return;
                    }
                } catch (Exception e) {
                    LogManager.Write(LogLevel.Warning, "Failed to open GaldezoRT Shell with url: " + url, e);
                }
            } else {
                if (display == BrowserDisplayType.Hidden) {
                    using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                    using (var _ = sShellHttpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult().Content.ReadAsStream())
                        return;
                }

                var file = GetLaunchInfo(type, privateMode);
                if (file != null) {
                    if (file.Arguments.Contains("%s") && _TryGetWebUri(url, out var webUri)) {
                        try {
                            var startInfo = new ProcessStartInfo(file.ProcessPath, file.Arguments.Replace("%s", webUri.AbsoluteUri));
                            using (var p = Process.Start(startInfo)) {
                                if (p != null)
                                    return;
                            }
                        } catch (Exception e) {
                            LogManager.Write(LogLevel.Warning, $"Failed to launch {type} with url {url}", e);
                        }
                    }
                }
            }
            if (!_TryGetWebUri(url, out var target))
                throw new ArgumentException("Unsupported url", nameof(url));
            var info = new ProcessStartInfo(target.AbsoluteUri) {
                UseShellExecute = true
            };
            using (Process.Start(info)) { }
        }
    }
}
