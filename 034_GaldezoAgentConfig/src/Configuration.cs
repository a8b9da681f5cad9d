/*
 * Holds the agent's process-wide configuration. The static constructor works out per-platform
 * install, data, user and cache directories. Load reads the device and user JSON files into typed
 * settings objects, and Update layers zone-supplied settings over the device file to produce the
 * active zone settings. Load(Device) must run before Load(User) and before Update(Dictionary),
 * because both dereference the agent settings it creates. The raw device dictionary is kept beside
 * the typed object so it can be re-merged with zone settings and rewritten by Patch. The Print
 * overloads flatten a merged document into log lines with password values masked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Galdezo.Json;
using Galdezo.Logger;

namespace Galdezo.Agent.Config
{

    /// <summary>
    /// Static, so every member shares one set of loaded settings for the whole process; nothing
    /// here is locked, so concurrent Load, Update or Patch calls see each other's partial writes.
    /// </summary>
    public static class Configuration
    {

        /// <summary>
        /// Cached once so GetFullPath does not query the runtime on every call.
        /// </summary>
        static readonly bool isLinux;
        /// <summary>
        /// Shared serializer settings: camel-cased property names, enums written as their names,
        /// and indented output. Every typed read and write here uses it, but Patch reads the
        /// existing file with a null contract.
        /// </summary>
        static readonly JsonObjectContract jsonContract;

        /// <summary>
        /// Typed device settings. They are null until Load(Device) runs, and the public getters use
        /// the null-forgiving operator, so reading Agent earlier returns null rather than throwing.
        /// </summary>
        static ConfigAgent? config;
        /// <summary>
        /// The device file as an untyped dictionary. Update merges it with zone settings, and Patch
        /// replaces it with the dictionary it writes.
        /// </summary>
        static Dictionary<string, object?>? rawConfig;
        static ConfigUserHost? configUser;
        /// <summary>
        /// The active zone settings. It points at config itself until Update supplies a merged
        /// ConfigZone.
        /// </summary>
        static ConfigZone? configZone;

        /// <summary>
        /// Gets global agent configuration.
        /// </summary>
        public static ConfigAgent Agent => config!;


        /// <summary>
        /// Gets user host configuration.
        /// </summary>
        public static ConfigUserHost UserHost => configUser!;


        /// <summary>
        /// Gets deployment-zone connection
        /// </summary>
        public static ConfigZone Zone => configZone!;


        /// <summary>
        /// Folder that holds the installed files. It equals BinPath except inside a macOS
        /// application bundle, where it is the bundle root.
        /// </summary>
        public static string BasePath { get; }

        public static string BinPath { get; }

        /// <summary>
        /// Lives under DataPath as AgentConfig.json; it is read by Load(Device) and rewritten by
        /// Patch(Device).
        /// </summary>
        public static string AgentConfigPath { get; }
        public static string UserHostConfigPath { get; }

        /// <summary>
        /// Per-user folder. On Windows and Linux it also holds the user host log folder set in
        /// Load(User).
        /// </summary>
        public static string UserPath { get; }

        /// <summary>
        /// Machine-wide folder. The database, temp, cache (outside macOS) and agent log paths are
        /// resolved under it in Load.
        /// </summary>
        public static string DataPath { get; }
        public static string ResourcesPath { get; }

        /// <summary>
        /// Null unless the device file sets a UI value; assigned only in Load(Device).
        /// </summary>
        public static string? UIPath { get; private set; }

        public static string? OfflineUIPath { get; private set; }

        /// <summary>
        /// Given a platform default in the static constructor and recomputed from the cache
        /// settings in Load(Device).
        /// </summary>
        public static string? CachePath { get; private set; }

        /// <summary>
        /// Starts as DataPath/Temp and is replaced in Load(Device) by the configured temp folder,
        /// which is also resolved under DataPath.
        /// </summary>
        public static string? TempPath { get; private set; }
        public static string? ShellAPIPath { get; private set; }
        public static string? UserHostPath { get; private set; }
        public static string? BrowserPath { get; private set; }


        /// <summary>
        /// Runs once before the first member access. The PlatformNotSupportedException thrown for
        /// an unknown platform surfaces as a TypeInitializationException, and after that no member
        /// of this class can be used.
        /// </summary>
        static Configuration()
        {
            isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

            jsonContract = new JsonObjectContract
            {
                NameConversion = JsonNameConverter.StrictCamelBack,
                EnumFormat = EnumFormat.String,
                WriteIndented = true
            };

            // Both paths start as the directory of the entry assembly; only the macOS branch below
            // can move BasePath.
            BasePath = Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location)!;
            BinPath = Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location)!;

            // On macOS the agent runs inside the application bundle, so the base path is the bundle root
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // For example, BinPath "/Applications/X.app/Contents/Agent" has name "Agent" and
                // parent "Contents", so BasePath becomes "/Applications/X.app" and ResourcesPath
                // resolves to "/Applications/X.app/Resources".
                var dirInfo = new DirectoryInfo(BinPath);
                if (dirInfo?.Name == "Agent")
                {
                    if (dirInfo.Parent?.Name == "Contents")
                    {
                        BasePath = (dirInfo.Parent.Parent!.FullName);
                    }
                }

                // Each branch must assign UserPath, DataPath, ResourcesPath and
                // UserHostConfigPath, because these get-only properties can be set only in this
                // constructor.
                UserPath = GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "CYVIVIA", "ShellOS"));
                DataPath = GetFullPath("/Library/Application Support/CYVIVIA/ShellOS");
                CachePath = GetFullPath("Library/Caches/com.quamenia.shellos");
                ResourcesPath = GetFullPath(Path.Combine(BasePath, "Resources"));
                ShellAPIPath = GetFullPath(Path.Combine(BinPath, "ShellAPI"));
                UserHostPath = GetFullPath(Path.Combine(BinPath, "UserHost"));
                BrowserPath = GetFullPath(Path.Combine(BinPath, "Browser"));
                UserHostConfigPath = GetFullPath(Path.Combine(UserPath, "UserHostConfig.json"));
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                UserPath = GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYVIVIA", "ShellOS"));
                DataPath = GetFullPath(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "CYVIVIA", "ShellOS"));
                CachePath = GetFullPath(Path.Combine(DataPath, "Cache"));
                ResourcesPath = GetFullPath(Path.Combine(BasePath, "Resources"));
                ShellAPIPath = GetFullPath(Path.Combine(BinPath, "ShellAPI"));
                UserHostPath = GetFullPath(Path.Combine(BinPath, "UserHost"));
                BrowserPath = GetFullPath(Path.Combine(BinPath, "Browser"));
                // The user host file sits in the roaming application-data folder, while UserPath
                // uses the local one.
                UserHostConfigPath = GetFullPath(GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CYVIVIA", "ShellOS", "UserHostConfig.json")));
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // Path.Combine and GetFullPath are used as on the other platforms, but GetFullPath
                // lowercases the whole result on Linux, including the parts that come from the
                // environment.
                UserPath = GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    ".cyvivia",
                    "shellos"));
                DataPath = GetFullPath(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "cyvivia", "shellos"));
                CachePath = GetFullPath(Path.Combine(DataPath, "Cache"));
                ResourcesPath = GetFullPath(Path.Combine(BasePath, "Resources"));
                ShellAPIPath = GetFullPath(Path.Combine(BinPath, "ShellAPI"));
                UserHostPath = GetFullPath(Path.Combine(BinPath, "UserHost"));
                BrowserPath = GetFullPath(Path.Combine(BinPath, "Browser"));
                UserHostConfigPath = GetFullPath(GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".cyvivia", "shellos", "UserHostConfig.json")));
            }
            else
            {
                throw new PlatformNotSupportedException();
            }

            // Runs for every supported platform, so TempPath always has a value before Load
            // overrides it.
            TempPath = GetFullPath(Path.Combine(DataPath, "Temp"));

            // Set default full paths
            AgentConfigPath = GetFullPath(Path.Combine(DataPath, "AgentConfig.json"));
        }

        /// <summary>
        /// Resolves relative paths against the current working directory through Path.GetFullPath.
        /// On Linux the input is lowercased first, so "Temp" and "temp" map to the same file there.
        /// </summary>
        public static string GetFullPath(string path)
        {
            return Path.GetFullPath(isLinux ? path.ToLowerInvariant() : path);
        }

        /// <summary>
        /// Dispatcher for the Print overloads. Containers go to the matching overload, and
        /// everything else becomes one "prefix: value" line. A string is not an
        /// IEnumerable&lt;object?&gt;, because char is a value type, so strings reach the leaf
        /// branches instead of being split into characters.
        /// </summary>
        static IEnumerable<string> Print(string prefix, object? o, JsonMergedProperty? parentProp = default)
        {
            if (o is JsonMergedObject propObj)
                return Print(prefix, propObj, null);

            if (o is IDictionary<string, object?> dict)
                return Print(prefix, dict, null);

            if (o is IEnumerable<object?> enu)
                return Print(prefix, enu, null);

            // A merged property carries the label of the layer it came from. When its value is a
            // container, that property is passed down as parentProp so that each nested leaf can
            // print the same source.
            var objProp = o as JsonMergedProperty;
            if (objProp != default)
            {
                if (objProp.Value is JsonMergedObject propObj2)
                    return Print(prefix, propObj2, objProp);

                if (objProp.Value is IDictionary<string, object?> dict2)
                    return Print(prefix, dict2, objProp);

                if (objProp.Value is IEnumerable<object?> enu2)
                    return Print(prefix, enu2, objProp);

                // Masking checks the whole dotted prefix, not just the last key. For example "
                // .registration.password" prints "********" followed by the source label in
                // parentheses.
                return new[] { $"{prefix}: {(prefix.Contains("password", StringComparison.OrdinalIgnoreCase) ? "********" : objProp.Value)}  ({objProp.Source})" };
            }

            // Reached for plain values nested inside a merged property, such as an array element,
            // which show their parent's source.
            if (parentProp != default)
                return new[] { $"{prefix}: {(prefix.Contains("password", StringComparison.OrdinalIgnoreCase) ? "********" : o)} ({parentProp.Source})" };

            return new[] { $"{prefix}: {(prefix.Contains("password", StringComparison.OrdinalIgnoreCase) ? "********" : o)}" };
        }

        /// <summary>
        /// Each element gets an index suffix, e.g. "   .trustedZones[0]", "   .trustedZones[1]".
        /// The results are produced lazily, so nothing is walked until the caller enumerates them.
        /// </summary>
        static IEnumerable<string> Print(string prefix, IEnumerable<object?> enu, JsonMergedProperty? parentProp = default)
        {
            var i = 0;
            foreach (var item in enu)
                foreach (var line in Print($"{prefix}[{i++}]", item, parentProp))
                    yield return line;
        }


        /// <summary>
        /// Appends each key with a dot, so nested keys build paths like "   .cache.path".
        /// </summary>
        static IEnumerable<string> Print(string prefix, IDictionary<string, object?> dict, JsonMergedProperty? parentProp = default)
        {
            foreach (var kv in dict)
                foreach (var line in Print($"{prefix}.{kv.Key}", kv.Value, parentProp))
                    yield return line;
        }

        static IEnumerable<string> Print(string prefix, JsonMergedObject obj, JsonMergedProperty? parentProp = default)
        {
            foreach (var kv in obj)
                foreach (var line in Print($"{prefix}.{kv.Key}", kv.Value, parentProp))
                    yield return line;
        }

        /// <summary>
        /// The three-space starting prefix indents every line between the braces; the result is
        /// lazy and is consumed by LogManager.Write in Update.
        /// </summary>
        public static IEnumerable<string> PrintConfig(JsonMergedObject obj)
        {
            yield return " Evaluated configuration = {";
            yield return "";
            foreach (var v in Print("   ", obj))
                yield return $"{v}";
            yield return "}";
        }

        /// <summary>
        /// Requires Load(Device) first, since it reads config without a null check. With
        /// PreferConfig the zone settings form the base layer and the device file is merged onto
        /// it. PreferZone reverses that order, and any other setting, including Disabled, uses the
        /// device file alone.
        /// </summary>
        public static void Update(Dictionary<string, object?> zoneSettings)
        {
            JsonMergedObject jm;
            if (config!.AgentSettings == AgentSettings.PreferConfig)
            {
                jm = JsonMerger.Create("Policy", zoneSettings);
                jm.MergeWith("Config", rawConfig);
            }
            else if (config.AgentSettings == AgentSettings.PreferZone)
            {
                jm = JsonMerger.Create("Config", rawConfig);
                jm.MergeWith("Policy", zoneSettings);
            }
            else
            {
                jm = JsonMerger.Create("Config", rawConfig);
            }


            // Logs the merged view with per-value sources before it is reduced to typed settings,
            // which keep no source information.
            LogManager.Write(LogLevel.Info, PrintConfig(jm));

            // Only the ConfigZone members survive this conversion; device-only settings stay in
            // config.
            configZone = JsonSerializer.FromJSON<ConfigZone>(jm.ToDocument(), jsonContract);

        }

        public static void Update(ConfigZone zone)
        {
            // A null argument falls back to the agent settings, which are themselves a ConfigZone.
            configZone = zone ?? config!;
        }

        /// <summary>
        /// Tries to load the configuration. If it fails it may result in: JsonEmptyStreamException,
        /// DirectoryNotFoundException, FileNotFoundException
        /// </summary>
        public static void Load(ConfigurationType type)
        {
            // A missing file, a missing directory or an empty stream counts as "use defaults". Any
            // other exception is rethrown, but the finally block still runs first, so defaults and
            // paths are applied before it propagates.
            if (type == ConfigurationType.Device)
            {
                try
                {
                    using (var stream = File.Open(AgentConfigPath!, FileMode.Open, FileAccess.Read, FileShare.Read))
                        rawConfig = JsonSerializer.FromStream<Dictionary<string, object?>>(stream, jsonContract);
                    // The raw dictionary is kept, and the typed object is built from it rather
                    // than read from the file a second time.
                    config = JsonSerializer.FromJSON<ConfigAgent>(rawConfig, jsonContract);
                }
                catch (Exception ex)
                {
                    if (ex is not (FileNotFoundException or DirectoryNotFoundException or JsonEmptyStreamException))
                        throw;
                }
                finally
                {
                    config ??= new ConfigAgent();
                    rawConfig ??= new Dictionary<string, object?>();
                    // An existing zone configuration from Update survives a reload unless the
                    // setting is now Disabled, in which case the zone falls back to the device
                    // settings.
                    if (configZone == null || config.AgentSettings == AgentSettings.Disabled)
                        configZone = config;

                    // Deserialization can leave Log null despite its initializer; later lines
                    // write to config.Log, so a default instance is put in place here.
                    if (config.Log == null!)
                        config.Log = new ConfigLog();


                    // resolve constant paths relative to the data directory
                    config.Database.Path = GetFullPath(Path.Combine(DataPath, config.Database.Path ?? "fileproto.db"));
                    TempPath = GetFullPath(Path.Combine(DataPath, config.Cache.TempPath ?? "Temp"));

                    // A single-argument Path.Combine returns its input unchanged, so a relative UI
                    // value resolves against the current working directory, not DataPath.
                    UIPath = config.UI != null ? GetFullPath(Path.Combine(config.UI)) : null;
                    OfflineUIPath = config.OfflineUI != null ? GetFullPath(Path.Combine(config.OfflineUI)) : null;

                    // resolve paths relative to the configuration
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    {
                        // An empty Cache.Path makes the cache the fixed Caches folder itself.
                        CachePath = GetFullPath(Path.Combine("/Library", "Caches", "com.quamenia.shellos", config.Cache.Path ?? ""));
                        config.Log.AgentPath = GetFullPath(Path.Combine("Library", "Application Support", "CYVIVIA", "ShellOS", "Logs", config.Log.AgentPath ?? "agent.log"));
                    }
                    else
                    {
                        CachePath = GetFullPath(Path.Combine(DataPath, config.Cache.Path ?? "Cache"));
                        // For example, an AgentPath of "agent.log" becomes
                        // DataPath/Logs/agent.log; an absolute AgentPath is kept as written.
                        config.Log.AgentPath = GetFullPath(Path.Combine(DataPath, "Logs", config.Log.AgentPath ?? "agent.log"));
                    }

                }
            }

            // The user file is handled in the same way as the device file: the same three
            // exceptions fall back to defaults, and anything else is rethrown after the finally
            // block.
            if (type == ConfigurationType.User)
            {
                try
                {
                    using var stream = File.Open(UserHostConfigPath!, FileMode.Open, FileAccess.Read, FileShare.Read);
                    configUser = JsonSerializer.FromStream<ConfigUserHost>(stream, jsonContract);
                }
                catch (Exception ex)
                {
                    if (ex is not (FileNotFoundException or DirectoryNotFoundException or JsonEmptyStreamException))
                        throw;
                }
                finally
                {
                    configUser ??= new ConfigUserHost();

                    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    {
                        // Dereferences config, so Load(Device) must have completed earlier in the
                        // process.
                        config!.Log.UserHostPath = GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), 
                                                              "Library", "Application Support", "CYVIVIA", "ShellOS", "Logs", config.Log.UserHostPath ?? "userhost.log"));
                    }
                    else
                    {
                        config!.Log.UserHostPath = GetFullPath(Path.Combine(UserPath!, "Logs", config.Log.UserHostPath ?? "userhost.log"));
                    }

                }
            }
        }

        /// <summary>
        /// Opening with FileShare.None keeps other openers out during the read-modify-write.
        /// OpenOrCreate creates a missing file but not a missing directory, which throws
        /// DirectoryNotFoundException. A zero-length file is treated as an empty object.
        /// </summary>
        public static void Patch(ConfigurationType type, Action<Dictionary<string, object?>> update)
        {
            using var stream = File.Open(type == ConfigurationType.User ? UserHostConfigPath! : AgentConfigPath,
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var dictionary = stream.Length > 0 ? JsonSerializer.FromStream<Dictionary<string, object?>>(stream, null)! : new Dictionary<string, object?>();

            update(dictionary!);

            // Only rawConfig is refreshed. The typed config keeps its earlier values until Load
            // runs again, while the next Update merges the patched dictionary.
            if (type == ConfigurationType.Device)
                rawConfig = dictionary;

            // Rewinding and truncating before writing keeps the tail of a longer old file from
            // being left after the new JSON.
            stream.Position = 0;
            stream.SetLength(0);
            JsonSerializer.ToStream(dictionary!, stream, jsonContract);
        }
        /// <summary>
        /// Only the user file can be saved. FileMode.Create overwrites the whole file with
        /// configUser, and the Device type throws NotImplementedException.
        /// </summary>
        public static void Save(ConfigurationType type)
        {
            if (type == ConfigurationType.User)
            {
                if (!Directory.Exists(Path.GetDirectoryName(UserHostConfigPath)))
                    Directory.CreateDirectory(Path.GetDirectoryName(UserHostConfigPath) ?? string.Empty);

                using var stream = File.Open(UserHostConfigPath!,
                    FileMode.Create, FileAccess.Write, FileShare.None);
                JsonSerializer.ToStream(configUser!, stream, jsonContract);
            }
            else
                throw new NotImplementedException();
        }

        /// <summary>
        /// Device settings: everything a zone can override, plus values that come only from the
        /// local file.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class ConfigAgent : ConfigZone
        {
            /// <summary>
            /// Gets the zone URL - provided when used without enrollment package.
            /// </summary>
            public Uri? Zone { get; internal set; }

            public bool TryInitZone(string zoneString)
            {
                if (Zone != null)
                    return false;

                if (Uri.TryCreate(zoneString, UriKind.Absolute, out var zoneUri))
                {
                    // Sanitize [remove username, password, path, query and fragment]
                    Zone = new Uri(zoneUri.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped));

                    // Update config file
                    Configuration.Patch(ConfigurationType.Device, config => config["zone"] = Zone);

                    return true;
                }

                return false;
            }

            /// <summary>
            /// Gets the agent settings (i.e. preference between the locally saved configuration file - and zone setting).
            /// </summary>
            public AgentSettings AgentSettings { get; set; }

            /// <summary>
            /// Gets custom UI path (replacing the default pages).
            /// </summary>
            public string? UI { get; internal set; }

            /// <summary>
            /// Gets the custom offline UI path (replacing the default offline pages).
            /// </summary>
            public string? OfflineUI { get; internal set; }

            /// <summary>
            /// Internal flag that should be used ONLY by QA.
            /// </summary>
            public bool RestrictZones { get; internal set; }

            /// <summary>
            /// Additional trusted zones (besides the connected zone).
            /// </summary>
            public IEnumerable<string> TrustedZones { get; internal set; } = new List<string>();

            /// <summary>
            /// Additional trusted programs.
            /// </summary>
            public IEnumerable<string> TrustedPrograms { get; internal set; } = new List<string>();

            /// <summary>
            /// Gets the setting for user-host zone notification.
            /// </summary>
            public PromptZoneSetting PromptZone { get; set; } = PromptZoneSetting.Show;

            public ConfigRegistration Registration { get; internal set; } = new ConfigRegistration();

            /// <summary>
            /// Hides the base property so callers get the device form. If the base holds only a
            /// plain ConfigDeploymentZone, as the base initializer creates, the getter replaces it
            /// with a fresh ConfigDeployment with default values.
            /// </summary>
            public new ConfigDeployment Deployment
            {
                get
                {
                    if (base.Deployment is not ConfigDeployment)
                        base.Deployment = new ConfigDeployment();
                    return (ConfigDeployment)base.Deployment!;
                }

                internal set => base.Deployment = value;
            }
            public ConfigLog Log { get; internal set; } = new ConfigLog();

            public ConfigDatabase Database { get; internal set; } = new ConfigDatabase();
        }

        /// <summary>
        /// Path and TempPath are internal; Load(Device) resolves them under DataPath, or under the
        /// fixed caches folder on macOS, to produce CachePath and TempPath.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class ConfigCache
        {
            internal string? Path { get; set; }

            internal string? TempPath { get; set; }

            public bool Enabled { get; set; } = true;

            public bool Offline { get; set; } = true;

            public string PackageTempPath { get; set; } = ".\\Temp";
            public bool AutoClean { get; internal set; } = true;
            public int ExpireContent { get; internal set; } = 90;
            public int ExpireUnusedContent { get; internal set; } = 14;
        }

        /// <summary>
        /// Path is replaced by its full resolved form during Load(Device).
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class ConfigDatabase
        {
            public string? Path { get; internal set; } = "fileproto.db";
            public bool Compress { get; internal set; } = true;
            public int ExpireZones { get; internal set; } = 365;
            public int ExpireWorkspaces { get; internal set; } = 365;
        }

        /// <summary>
        /// Deployment settings a zone can supply; ConfigDeployment adds the device-side flags.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public class ConfigDeploymentZone
        {
            public DeploymentReboot Reboot { get; set; }

            public bool Triggers { get; set; }

            public bool Cancel { get; set; } = true;

            [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
            public sealed class ConfigAutoStart
            {
                public bool Enabled { get; set; }

                public string? Deployment { get; set; }

                public int Timer { get; set; }
            }
            /// <summary>
            /// The setter is protected so that the ConfigDeployment copy constructor can assign it.
            /// </summary>
            public ConfigAutoStart AutoStart { get; protected set; } = new ConfigAutoStart();
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class ConfigDeployment : ConfigDeploymentZone
        {
            public bool Enabled { get; set; }

            public DeploymentContext Context { get; set; }

            public Guid? Resume { get; set; }

            public bool Start { get; set; } = true;

            public ConfigDeployment()
            {

            }

            /// <summary>
            /// Takes the device-side flags from config and the zone-side ones from zone. AutoStart
            /// is assigned by reference, so the new object shares that instance with zone.
            /// </summary>
            public ConfigDeployment(ConfigDeployment config, ConfigDeploymentZone zone)
            {
                AutoStart = zone.AutoStart;
                Cancel = zone.Cancel;
                Context = config.Context;
                Enabled = config.Enabled;
                Reboot = zone.Reboot;
                Resume = config.Resume;
                Start = config.Start;
                Triggers = zone.Triggers;
            }
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class ConfigEvents
        {
            public bool Enabled { get; set; } = true;

            /// <summary>
            /// Gets the polling interval in seconds.
            /// </summary>
            public int Interval { get; set; } = 30;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class ConfigIcon
        {
            public bool Enabled { get; set; } = true;

            public bool Exit { get; set; } = true;

            /// <summary>
            /// Gets the timeout (in minutes) of user-host activity (only in context of agent icon).
            /// </summary>
            public int Timeout { get; set; } = 30;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public class ConfigLauncherUser
        {
            public int? X { get; set; }

            public int? Y { get; set; }

            public int? Width { get; set; }

            public int? Height { get; set; }
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public class ConfigLauncher : ConfigLauncherUser
        {
            /// <summary>
            /// Gets whether the launcher is enabled.
            /// </summary>
            public bool Enabled { get; set; } = true;

            /// <summary>
            /// Gets whether the agent should start the launcher on startup.
            /// </summary>
            public LauncherStartMode Start { get; set; } = LauncherStartMode.Auto;

            public bool ContextMenu { get; set; } = true;

            public bool Close { get; set; } = true;

            public LauncherState State { get; set; }

            public bool Tiles { get; set; }

            public bool DevTools { get; set; }
            public bool Minimal { get; set; }
            public string? SideMenu { get; set; }
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class ConfigLog
        {
            public LogLevel Level { get; set; } = LogLevel.Error;

            public int RotateCount { get; internal set; } = 5;

            /// <summary>
            /// 5 * 1024 * 1024 = 5,242,880.
            /// </summary>
            public int RotateSize { get; internal set; } = 5 * 1024 * 1024;

            /// <summary>
            /// A bare file name is resolved into a Logs folder by Load(Device), and the resolved
            /// path is written back here.
            /// </summary>
            public string? AgentPath { get; internal set; } = "agent.log";

            /// <summary>
            /// Resolved by Load(User) under the per-user Logs folder.
            /// </summary>
            public string? UserHostPath { get; internal set; } = "userhost.log";
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class ConfigLogin
        {
            /// <summary>
            /// Gets whether the agent supports authentication.
            /// </summary>
            public bool Enabled { get; set; } = true;

            public bool SSO { get; set; }

            public int Timeout { get; set; } = 4;

            public string? IdentitySource { get; set; } = null;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class ConfigNativeIcons
        {
            public bool Enabled { get; set; } = true;

            /// <summary>
            /// Gets whether to show the primary home.
            /// </summary>
            public bool Primary { get; set; } = true;

            public string? StartMenuPath { get; set; } = null;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class ConfigRefresh
        {
            /// <summary>
            /// Gets the polling interval in seconds.
            /// </summary>
            public int Interval { get; set; } = 3600;

            /// <summary>
            /// Gets whether to enable manual refresh.
            /// </summary>
            public bool Manual { get; set; } = true;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class ConfigRegistration
        {
            public RegistrationType Type { get; internal set; }

            public string? Username { get; internal set; }

            public string? Password { get; internal set; }

            public string? CertificateThumbprint { get; internal set; }

            public string? CertificateIssuer { get; internal set; }
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class ConfigTasks
        {
            [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
            public sealed class ConfigRemote
            {
                public bool Enabled { get; set; }

                public bool Primary { get; set; } = true;

                public int Interval { get; set; } = 30;

                public Dictionary<string, int>? TypeLimits { get; set; }
            }

            public ConfigRemote Remote { get; private set; } = new ConfigRemote();
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class ConfigTriggers
        {
            public bool Enabled { get; set; } = true;

            public bool Primary { get; set; } = true;
        }

        /// <summary>
        /// Settings stored per user in UserHostConfigPath and written back by Save(User).
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class ConfigUserHost
        {
            /// <summary>
            /// Relies on TrustedZones being a List&lt;string&gt;, as its initializer makes it; the
            /// cast yields null for any other collection type.
            /// </summary>
            public void AddTrustedZone(string zone)
            {
                (TrustedZones as List<string>)!.Add(zone);
            }

            public ConfigLauncherUser Launcher { get; internal set; } = new ConfigLauncherUser();

            public IEnumerable<string> TrustedZones { get; internal set; } = new List<string>();
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class ConfigWebSocket
        {
            public bool Enabled { get; set; } = true;
        }

        /// <summary>
        /// Settings that zone policy may supply. Update(Dictionary) deserializes the merged
        /// document into this type, and ConfigAgent extends it with device-only settings.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public class ConfigZone
        {
            public ConfigCache Cache { get; internal set; } = new ConfigCache();

            public ConfigTriggers Triggers { get; internal set; } = new ConfigTriggers();

            public ConfigLauncher Launcher { get; internal set; } = new ConfigLauncher();

            public ConfigLogin Login { get; internal set; } = new ConfigLogin();

            public ConfigNativeIcons NativeIcons { get; internal set; } = new ConfigNativeIcons();

            public ConfigIcon Icon { get; internal set; } = new ConfigIcon();

            public ConfigRefresh Refresh { get; internal set; } = new ConfigRefresh();

            public ConfigTasks Tasks { get; internal set; } = new ConfigTasks();

            public ConfigEvents Events { get; internal set; } = new ConfigEvents();

            public ConfigWebSocket WebSocket { get; internal set; } = new ConfigWebSocket();

            public ConfigDeploymentZone Deployment { get; internal set; } = new ConfigDeploymentZone();

        }

        public enum DeploymentReboot
        {
            Never,
            Success,
            Always
        }

        public enum LauncherStartMode
        {
            Disabled,
            Auto,
            Connected,
            Always
        }

        public enum LauncherState
        {
            Default,
            Minimized,
            Maximized
        }

        public enum DeploymentContext
        {
            Device,
            User
        }
    }
}
