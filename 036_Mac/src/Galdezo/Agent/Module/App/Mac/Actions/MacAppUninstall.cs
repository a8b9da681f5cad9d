using System.Text.RegularExpressions;
using Galdezo.Agent.Shared;
#if OS_MAC
using Galdezo.Common;
using Galdezo.Logger;
using System.Diagnostics;
using System.Runtime.Versioning;
using Galdezo.Vfs;

namespace Galdezo.Agent.Module.App.Mac.Actions;

[SupportedOSPlatform("osx")]
public sealed class MacAppUninstall : ActionHandler<MacAppUninstall.Data>
{
    public sealed class Data : ContextData
    {
        public string BundleName { get; init; }
        public string BundleId { get; init; }
        public string[] AdditionalBundleNames { get; init; }
        public string[] AdditionalBundleIds { get; init; }
    }

    private static readonly Regex PARTIAL_BUNDLE_ID_REGEX = new Regex(@"((com|info|org|app|plist)[._].*)", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <inheritdoc />
    public override string ConcurrencyScope => "mac-app-scope";

    /// <inheritdoc />
    public override ActionConcurrencyMode ConcurrencyMode => ActionConcurrencyMode.PerDevice;

    private static string CombineWithin(string baseDirectory, string name)
    {
        var basePath = Path.GetFullPath(baseDirectory);

        if (!Path.EndsInDirectorySeparator(basePath))
            basePath += Path.DirectorySeparatorChar;

        var fullPath = Path.GetFullPath(Path.Combine(basePath, name));

        if (fullPath.Length <= basePath.Length || !fullPath.StartsWith(basePath, StringComparison.Ordinal))
            return null;

        return VfsDirectory.Open(baseDirectory).Combine(name);
    }

    private static void DeleteDirectory(string path)
    {
        if (path == null)
            return;

        var directory = VfsDirectory.Open(path);

        if (!directory.Exists)
            return;

        var murder = false;

        foreach (var process in Process.GetProcesses())
        {
            try
            {
                if (process?.MainModule?.FileName.StartsWith(path) != true)
                    continue;

                LogManager.Write(LogLevel.Info, $"killing process {process.MainModule.FileName}...");

                process.Kill();
                murder = true;
            }
            catch
            {
                // ignored
            }
        }

        if (murder)
            Thread.Sleep(2000);

        LogManager.Write(LogLevel.Info, $"Deleting {directory.FullName}...");

        try
        {
            directory.Delete();
        }
        catch (Exception ex)
        {
            LogManager.Write(LogLevel.Info, $"Error deleting {directory.FullName}...", ex);
        }
    }

    private static void DeleteFile(string path)
    {
        if (path == null)
            return;

        var file = VfsFile.Open(path);

        if (!file.Exists)
            return;

        LogManager.Write(LogLevel.Info, $"Deleting {file.FullName}...");

        try
        {
            file.Delete();
        }
        catch (Exception ex)
        {
            LogManager.Write(LogLevel.Info, $"Error deleting {file.FullName}...", ex);
        }
    }

    private static void UninstallByBundleId(string username, IEnumerable<string> bundleIds, IEnumerable<string> additionalBundleIds)
    {
        LogManager.Write(LogLevel.Info, $"uninstalling by bundle identifier for user at '{username}'");

        foreach (var bundleId in bundleIds)
        {
            var applicationPath = CombineWithin($@"{username}/Applications/", $"{bundleId}.app");

            if (applicationPath == null)
            {
                LogManager.Write(LogLevel.Info, $"skipping application '{bundleId}' outside of the applications directory");
            }
            else if (!ShortcutMac.Exists(applicationPath))
            {
                DeleteDirectory(applicationPath);
            }
            else
            {
                LogManager.Write(LogLevel.Info, $"will not delete pinned application '{applicationPath}'");
            }

            DeleteDirectory(CombineWithin($@"{username}/Library/Caches/", bundleId));
            DeleteDirectory(CombineWithin($@"{username}/Library/Saved Application State/", bundleId));
            DeleteDirectory(CombineWithin($@"{username}/Library/Preferences/", bundleId));

            var index = 0;
            Match m;

            while ((m = PARTIAL_BUNDLE_ID_REGEX.Match(bundleId, index)).Success)
            {
                var start = m.Groups[1].Index;
                index = start + 1;

                if (start == 0)
                    continue;

                var partial = string.Concat(bundleId.AsSpan(0, start - 1), "/", m.Groups[1].Value);

                DeleteDirectory(CombineWithin($@"{username}/Library/Caches/", partial));
                DeleteDirectory(CombineWithin($@"{username}/Library/Saved Application State/", partial));
                DeleteDirectory(CombineWithin($@"{username}/Library/Preferences/", partial));
            }
        }

        foreach (var bundleName in additionalBundleIds)
        {
            DeleteDirectory(CombineWithin($@"{username}/Library/Logs/", bundleName + ".app"));
            DeleteFile(CombineWithin($@"{username}/Library/LaunchAgents/", $"{bundleName}.LaunchAgent.plist"));
            DeleteFile(CombineWithin($@"{username}/Library/LaunchDaemons/", $"{bundleName}.LaunchDaemon.plist"));
            DeleteFile(CombineWithin($@"{username}/Library/PrivilegedHelperTools/", $"{bundleName}.PrivilegedHelperTool"));
        }
    }

    /// <inheritdoc />
    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        yield return new ActionContextHandler(context.Action.Context == ActionContext.ElevatedUser ? ActionContext.Device : context.Action.Context, ctx =>
        {
            var bundleName = ctx.Variables.Parse(ctx, ctx.Data.BundleName);
            var bundleNames = new HashSet<string>(ctx.Data.AdditionalBundleNames.Length + 1);
            bundleNames.Add(bundleName);

            foreach (var additionalBundleName in ctx.Data.AdditionalBundleNames)
                bundleNames.Add(ctx.Variables.Parse(ctx, additionalBundleName));

            var bundleIds = new HashSet<string>(ctx.Data.AdditionalBundleIds.Length + 1);
            bundleIds.Add(ctx.Variables.Parse(ctx, ctx.Data.BundleId));

            foreach (var additionalBundleId in ctx.Data.AdditionalBundleIds)
                bundleIds.Add(ctx.Variables.Parse(ctx, additionalBundleId));

            var discoveredFiles = new HashSet<string>();

            var userProfileDirectory = (ctx.Action.Context == ActionContext.ElevatedUser || ctx.Action.Context == ActionContext.User) ? ctx.Variables.Get(Variables.USER_PROFILE_DIR) : null;

            foreach (var appName in bundleNames)
            {
                var foundAppPath = MacApp.FindApp(appName, userProfileDirectory);

                if (foundAppPath == null)
                    continue;

                if (ShortcutMac.Exists(foundAppPath))
                    continue;

                var vfsApp = VfsDirectory.Open(foundAppPath);

                if (!vfsApp.Exists)
                    continue;

                var vfsAppPath = vfsApp.OpenFile("Contents/info.plist");

                if (!vfsAppPath.Exists)
                    continue;

                PList plist;

                using (var fileStream = vfsAppPath.Read())
                    plist = PList.Parse(fileStream);

                if (plist.TryGetValue("CFBundleIdentifier", out string bundleId) && bundleId?.Length > 0 && !bundleIds.Contains(bundleId))
                {
                    bundleIds.Add(bundleId);
                    LogManager.Write(LogLevel.Info, $"found bundle id {bundleId}");
                }
            }

            if (ctx.Action.Context == ActionContext.Device)
            {
                foreach (var bundleId in bundleIds)
                {
                    try
                    {
                        var userData = PackageTools.ReadFileMetadata(bundleId);

                        if (userData == null)
                            continue;

                        var username = userData.Label;

                        if (string.IsNullOrEmpty(username))
                            continue;

                        if (username[^1] != '/')
                            username += '/';

                        foreach (var item in PackageTools.EnumerateLines(bundleId))
                            discoveredFiles.Add(username + item);
                    }
                    catch
                    {
                        // ignored
                    }
                }

                UninstallByBundleId("/", bundleNames, bundleIds);

                foreach (var bundleId in bundleIds)
                {
                    try
                    {
                        if (PackageTools.IsValid(bundleId))
                            LogManager.Write(LogLevel.Info, $"deleted pin {bundleId}");
                    }
                    catch
                    {
                        // ignored
                    }
                }

                foreach (var f in discoveredFiles)
                    DeleteFile(f);

                foreach (var dir in VfsDirectory.Open("/Users").GetDirectories())
                {
                    if (dir.Name[0] == '.')
                        continue;

                    if (dir.OpenDirectory($"{bundleName}.app/Contents/").Exists)
                        continue;

                    UninstallByBundleId(dir.FullName + "/", bundleNames, bundleIds);
                }
            }
            else
            {
                UninstallByBundleId(ctx.Variables.Parse(ctx, Variables.USER_PROFILE_DIR), bundleNames, bundleIds);
            }
        });
    }
}

#endif
