using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Galdezo.Logger
{
    /// <summary>
    /// Process-wide log: lines go to every added target (console or rotating file) whose level admits them.
    /// </summary>
    public static class LogManager
    {
        private abstract class Target
        {
            internal LogLevel Level;
            internal bool Timestamps;

            internal abstract void Write(LogLevel level, string line);
        }

        private sealed class ConsoleTarget : Target
        {
            internal bool Colors;

            internal override void Write(LogLevel level, string line)
            {
                if (!this.Colors)
                {
                    Console.Out.WriteLine(line);
                    return;
                }
                ConsoleColor old = Console.ForegroundColor;
                Console.ForegroundColor = level switch
                {
                    LogLevel.Critical => ConsoleColor.Magenta,
                    LogLevel.Error => ConsoleColor.Red,
                    LogLevel.Warning => ConsoleColor.Yellow,
                    LogLevel.Info => ConsoleColor.White,
                    _ => ConsoleColor.Gray
                };
                Console.Out.WriteLine(line);
                Console.ForegroundColor = old;
            }
        }

        private sealed class FileTarget : Target
        {
            internal string Path;
            internal int RotateCount;
            internal long RotateSize;
            private StreamWriter writer;

            internal void Open(bool append)
            {
                string dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(this.Path));
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                this.writer = new StreamWriter(new FileStream(this.Path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };
            }

            internal override void Write(LogLevel level, string line)
            {
                if (this.RotateSize > 0 && this.writer.BaseStream.Length + line.Length >= this.RotateSize)
                    Rotate();
                this.writer.WriteLine(line);
            }

            // Path.N is the Nth older file; the oldest beyond RotateCount is dropped.
            private void Rotate()
            {
                this.writer.Dispose();
                if (this.RotateCount > 0)
                {
                    File.Delete(this.Path + "." + this.RotateCount);
                    for (int i = this.RotateCount - 1; i >= 1; i--)
                    {
                        if (File.Exists(this.Path + "." + i))
                            File.Move(this.Path + "." + i, this.Path + "." + (i + 1));
                    }
                    File.Move(this.Path, this.Path + ".1");
                }
                Open(false);
            }
        }

        private static readonly object sync = new object();
        private static readonly List<Target> targets = new List<Target>();

        /// <summary>Adds the console as a target.</summary>
        public static void Add(LogLevel level, bool timestamps, bool colors)
        {
            lock (sync)
                targets.Add(new ConsoleTarget { Level = level, Timestamps = timestamps, Colors = colors });
        }

        /// <summary>Adds a file target that rotates into path.1 … path.rotateCount once it reaches rotateSize bytes.</summary>
        public static void Add(string path, LogLevel level, bool timestamps, bool append, int rotateCount, long rotateSize)
        {
            FileTarget target = new FileTarget { Path = path, Level = level, Timestamps = timestamps, RotateCount = rotateCount, RotateSize = rotateSize };
            target.Open(append);
            lock (sync)
                targets.Add(target);
        }

        /// <summary>Sets the level of every target.</summary>
        public static void Set(LogLevel level)
        {
            lock (sync)
                foreach (Target target in targets)
                    target.Level = level;
        }

        /// <summary>True when some target writes lines of this level.</summary>
        public static bool HasLogLevel(LogLevel level)
        {
            lock (sync)
                foreach (Target target in targets)
                    if (level != LogLevel.None && level <= target.Level)
                        return true;
            return false;
        }

        public static void Write(LogLevel level, object value)
            => Write(level, "{0}", value);

        /// <summary>Writes the message <paramref name="message"/> makes, made only when a target takes the level;
        /// <paramref name="args"/> are the values the message holds.</summary>
        public static void Write(LogLevel level, Func<string> message, params object[] args)
        {
            if (HasLogLevel(level))
                Write(level, (object)message());
        }

        public static void Write(LogLevel level, string format, params object[] args)
        {
            if (!HasLogLevel(level))
                return;
            string text = args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format ?? string.Empty, args);
            string stamped = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " [" + level + "] " + text;
            lock (sync)
            {
                foreach (Target target in targets)
                {
                    if (level > target.Level)
                        continue;
                    try
                    {
                        target.Write(level, target.Timestamps ? stamped : text);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }
    }
}
