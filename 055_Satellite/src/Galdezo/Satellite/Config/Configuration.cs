using System;
using System.IO;
using System.Reflection;
using Galdezo.Json;
using Galdezo.Logger;

namespace Galdezo.Satellite.Config
{
    /// <summary>
    /// The satellite's settings, read from a JSON file (Galdezo.Satellite.cfg beside the program). Relative paths
    /// in the file are taken from the program's folder; what the file leaves out keeps the defaults below.
    /// </summary>
    public static class Configuration
    {
        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class ListenerSettings
        {
            public ushort Port { get; set; } = 8080;
            public string Address { get; set; } = "127.0.0.1";
            public bool Secure { get; set; }
            public string Certificate { get; set; }
            public bool Required { get; set; }
            public ushort OffloadingPort { get; set; }
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class LoggingSettings
        {
            public LogLevel Level { get; set; } = LogLevel.Info;
            public string Path { get; set; } = "logs/Galdezo.Satellite.log";
            public int RotateCount { get; set; } = 5;
            public long RotateSize { get; set; } = 10485760;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class DatabaseSettings
        {
            public string Path { get; set; } = "data/Galdezo.Satellite.db";
            public bool Compress { get; set; } = true;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public sealed class ContentsSettings
        {
            public bool Enabled { get; set; } = true;
            public string Path { get; set; } = "data/contents";
            public bool Cache { get; set; } = true;
            public int Concurrent { get; set; } = 4;
            public int Interval { get; set; } = 5;
            public bool Replication { get; set; } = true;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        private sealed class File
        {
            public string DataPath { get; set; } = "data";
            public string UIPath { get; set; } = "ui";
            public bool Redirect { get; set; }
            public ListenerSettings[] Listeners { get; set; } = new[] { new ListenerSettings() };
            public LoggingSettings Logging { get; set; } = new LoggingSettings();
            public DatabaseSettings Database { get; set; } = new DatabaseSettings();
            public ContentsSettings Contents { get; set; } = new ContentsSettings();
        }

        public static string BasePath { get; } = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        public static string DataPath { get; private set; }
        public static string UIPath { get; private set; }
        public static bool Redirect { get; private set; }
        public static ListenerSettings[] Listeners { get; private set; }
        public static LoggingSettings Logging { get; private set; }
        public static DatabaseSettings Database { get; private set; }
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
            DataPath = Full(file.DataPath);
            UIPath = Full(file.UIPath);
            Redirect = file.Redirect;
            Listeners = file.Listeners ?? new ListenerSettings[0];
            Logging = file.Logging ?? new LoggingSettings();
            Logging.Path = Full(Logging.Path);
            Database = file.Database ?? new DatabaseSettings();
            Database.Path = Full(Database.Path);
            Contents = file.Contents ?? new ContentsSettings();
            Contents.Path = Full(Contents.Path);
        }

        private static string Full(string path)
        {
            return path == null ? null : System.IO.Path.GetFullPath(System.IO.Path.Combine(BasePath, path));
        }
    }
}
