using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Galdezo.Json;
using Galdezo.Logger;

namespace Galdezo.Server.Config
{
    /// <summary>
    /// The server's settings, read from a JSON file (<c>&lt;exe name&gt;.json</c> beside the program). Relative paths
    /// in the file are taken from the program's folder; what the file leaves out keeps the defaults below.
    /// </summary>
    public static class Configuration
    {
        /// <summary>
        /// The values the "Server/Storage/Azure/AccountMode" setting takes.
        /// </summary>
        public const string STORAGE_ACCOUNTMODE_PUBLIC = "public";
        public const string STORAGE_ACCOUNTMODE_PRIVATE = "private";

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class ConfigCredential
        {
            public string UserName { get; set; }
            public string Password { get; set; }
            public bool Encrypted { get; set; }
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class ListenerSettings
        {
            public ushort Port { get; set; } = 8080;
            public string Address { get; set; } = "127.0.0.1";
            public bool Secure { get; set; }
            public string Certificate { get; set; }
            public bool Required { get; set; }
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class LoggingSettings
        {
            public LogLevel Level { get; set; } = LogLevel.Info;
            public string Path { get; set; } = "logs/Galdezo.Server.log";
            public int RotateCount { get; set; } = 5;
            public long RotateSize { get; set; } = 10485760;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class TasksSettings
        {
            public bool Enabled { get; set; } = true;
            /// <summary>Seconds between two looks for pending tasks.</summary>
            public int Interval { get; set; } = 5;
            public int Concurrent { get; set; } = 4;
            /// <summary>Most tasks of one type (lower-case type name) run at once; 0 runs none here.</summary>
            public Dictionary<string, int> TypeLimits { get; set; }
            public bool PreferSelf { get; set; }
            public bool Untargeted { get; set; } = true;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class ContentsSettings
        {
            public bool Replication { get; set; } = true;
            /// <summary>Seconds between two looks for content to replicate.</summary>
            public int Interval { get; set; } = 5;
            public int Concurrent { get; set; } = 4;
            public bool Cache { get; set; } = true;
            public bool SuppressWarnings { get; set; }
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        private sealed class File
        {
            public Guid ServerID { get; set; }
            public Guid SystemID { get; set; }
            public string DataPath { get; set; } = "data";
            public string ContentPath { get; set; } = "data/contents";
            public string UIPath { get; set; } = "ui";
            public string UIOverlayPath { get; set; } = "ui-overlay";
            public string ThemesPath { get; set; } = "themes";
            public string ContentURL { get; set; }
            public string PreferredIP { get; set; }
            public string ConnectionString { get; set; } = "Initial Catalog=data/Galdezo.Server.db";
            public ConfigCredential ConnectionCredential { get; set; }
            public bool ReadOnlyReplicaSupport { get; set; }
            public bool Redirect { get; set; }
            public bool IgnoreUnknownZones { get; set; }
            public bool Metadata { get; set; } = true;
            public ListenerSettings[] Listeners { get; set; } = new[] { new ListenerSettings() };
            public LoggingSettings Logging { get; set; } = new LoggingSettings();
            public TasksSettings Tasks { get; set; } = new TasksSettings();
            public ContentsSettings Contents { get; set; } = new ContentsSettings();
        }

        public static string BasePath { get; } = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        public static Guid ServerID { get; private set; }
        public static Guid SystemID { get; private set; }
        public static string DataPath { get; private set; }
        public static string ContentPath { get; private set; }
        public static string UIPath { get; private set; }
        public static string UIOverlayPath { get; private set; }
        public static string ThemesPath { get; private set; }
        public static string ContentURL { get; private set; }
        public static string PreferredIP { get; private set; }
        public static string ConnectionString { get; private set; }
        public static ConfigCredential ConnectionCredential { get; private set; }
        public static bool ReadOnlyReplicaSupport { get; private set; }
        public static bool Redirect { get; private set; }
        public static bool IgnoreUnknownZones { get; private set; }
        public static bool Metadata { get; private set; }
        public static ListenerSettings[] Listeners { get; private set; }
        public static LoggingSettings Logging { get; private set; }
        public static TasksSettings Tasks { get; private set; }
        public static ContentsSettings Contents { get; private set; }

        static Configuration()
        {
            Apply(new File());
        }

        /// <summary>
        /// Reads the configuration file; a relative name is looked for in the program's folder.
        /// </summary>
        public static void Load(string filename)
        {
            var path = System.IO.Path.Combine(BasePath, filename);
            Apply(JsonSerializer.FromString<File>(System.IO.File.ReadAllText(path)) ?? new File());
        }

        private static void Apply(File file)
        {
            ServerID = file.ServerID;
            SystemID = file.SystemID;
            DataPath = Full(file.DataPath);
            ContentPath = Full(file.ContentPath);
            UIPath = Full(file.UIPath);
            UIOverlayPath = Full(file.UIOverlayPath);
            ThemesPath = Full(file.ThemesPath);
            ContentURL = file.ContentURL;
            PreferredIP = file.PreferredIP;
            ConnectionString = file.ConnectionString;
            ConnectionCredential = file.ConnectionCredential;
            ReadOnlyReplicaSupport = file.ReadOnlyReplicaSupport;
            Redirect = file.Redirect;
            IgnoreUnknownZones = file.IgnoreUnknownZones;
            Metadata = file.Metadata;
            Listeners = file.Listeners ?? new ListenerSettings[0];
            Logging = file.Logging ?? new LoggingSettings();
            Logging.Path = Full(Logging.Path);
            Tasks = file.Tasks ?? new TasksSettings();
            Contents = file.Contents ?? new ContentsSettings();
        }

        private static string Full(string path)
        {
            return path == null ? null : System.IO.Path.GetFullPath(System.IO.Path.Combine(BasePath, path));
        }
    }
}
