using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Galdezo.Agent.Shared;
using Galdezo.Logger;
using Galdezo.Vfs;

/// <summary>
/// Provides helpers for handling package files.
/// </summary>
internal static class PackageTools
{
    private static readonly HashSet<string> packageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { StringDecoder.Decode("", 62497), StringDecoder.Decode("", 61378) };

    /// <summary>
    /// Determines whether the supplied extension is a supported package extension.
    /// </summary>
    /// <param name="extension">File extension.</param>
    /// <returns>True when the extension is supported; otherwise false.</returns>
    internal static bool IsPackageExtension(string extension)
    {
        if (string.IsNullOrEmpty(extension))
        {
            return false;
        }

        if (extension[0] == '.')
        {
            extension = extension.Substring(1);
        }

        return packageExtensions.Contains(extension);
    }

    /// <summary>
    /// Executes a process and returns its exit code.
    /// </summary>
    /// <param name="fileName">Executable path.</param>
    /// <param name="arguments">Arguments passed to the process.</param>
    /// <returns>The process exit code.</returns>
    private static int RunProcess(string fileName, params string?[] arguments)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };

        foreach (string? argument in arguments)
        {
            if (argument != null)
            {
                startInfo.ArgumentList.Add(argument);
            }
        }

        using Process? process = Process.Start(startInfo);
        if (process == null)
        {
            return -1;
        }

        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// Copies the source to a temporary file with the expected extension when needed and runs the package tool on it.
    /// </summary>
    /// <param name="sourcePath">Path to the source file.</param>
    /// <param name="target">Target path passed to the tool.</param>
    /// <param name="extension">Expected file extension.</param>
    /// <param name="additionalArgument">Optional additional argument passed to the tool.</param>
    /// <returns>True when the tool succeeds; otherwise false.</returns>
    internal static bool ConvertToPackage(string? sourcePath, string target = "/", string? extension = ".pkg", string? additionalArgument = null)
    {
        if (string.IsNullOrEmpty(sourcePath))
        {
            return false;
        }

        string? convertedPath = null;

        if (!string.IsNullOrEmpty(extension))
        {
            if (!extension.Equals(Path.GetExtension(sourcePath)))
            {
                convertedPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + extension);
                if (RunProcess(StringDecoder.Decode("", 61776), StringDecoder.Decode("", 62485), sourcePath, convertedPath) != 0)
                {
                    convertedPath = null;
                }
            }
        }

        try
        {
            Galdezo.Logger.LogManager.Write(LogLevel.Info, StringDecoder.Decode("", 59181) + (convertedPath ?? sourcePath) + StringDecoder.Decode("", 58662));
            return RunProcess(StringDecoder.Decode("", 58102), StringDecoder.Decode("", 58127), convertedPath ?? sourcePath, StringDecoder.Decode("", 62533), target, additionalArgument != null ? StringDecoder.Decode("", 57376) : null, additionalArgument) == 0;
        }
        finally
        {
            if (convertedPath != null)
            {
                VfsFile.Open(convertedPath).Delete();
            }
        }
    }

    /// <summary>
    /// Reads metadata of a file from the output of an external tool.
    /// </summary>
    /// <param name="path">Path to the file.</param>
    /// <returns>The parsed metadata, or null when the tool fails.</returns>
    internal static FileMetadata? ReadFileMetadata(string path)
    {
        Process? process = Process.Start(new ProcessStartInfo(StringDecoder.Decode("", 62961))
        {
            ArgumentList = { StringDecoder.Decode("", 61789), path },
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        });
        if (process == null)
        {
            return null;
        }
        string format = string.Empty;
        string owner = string.Empty;
        string group = string.Empty;
        DateTime? timestamp = null;

        while (process.StandardOutput.ReadLine() is { } line)
        {
            string[] parts = line.Split(StringDecoder.Decode("", 60181), StringSplitOptions.None);

            if (parts.Length != 2)
            {
                continue;
            }

            string key = parts[0];
            if (key == StringDecoder.Decode("", 59025))
            {
                format = parts[1].Trim();
            }
            else if (key == StringDecoder.Decode("", 63096))
            {
                group = parts[1].Trim();
            }
            else if (key == StringDecoder.Decode("", 59424))
            {
                owner = parts[1].Trim();
            }
            else if (key == StringDecoder.Decode("", 59656))
            {
                timestamp = new DateTime(int.Parse(parts[1].Trim()), DateTimeKind.Utc);
            }
        }

        using (process)
        {
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                return null;
            }
        }

        return new FileMetadata
        {
            Path = path,
            Format = format,
            Group = group,
            Owner = owner,
            Timestamp = timestamp,
            Label = owner + group
        };
    }

    /// <summary>
    /// Enumerates the output lines of an external tool run on a file.
    /// </summary>
    /// <param name="sourcePath">Path to the file.</param>
    /// <returns>The lines written by the tool.</returns>
    internal static IEnumerable<string> EnumerateLines(string sourcePath)
    {
        Process process = Process.Start(new ProcessStartInfo(StringDecoder.Decode("", 58068))
        {
            ArgumentList = { StringDecoder.Decode("", 59075), StringDecoder.Decode("", 63036), sourcePath },
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        }) ?? throw new AgentException(StringDecoder.Decode("", 62463));

        while (process.StandardOutput.ReadLine() is { } line)
        {
            yield return line;
        }

        using (process)
        {
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new AgentException(StringDecoder.Decode("", 62463));
            }
        }
    }

    /// <summary>
    /// Checks a file with an external tool.
    /// </summary>
    /// <param name="path">Path to the file.</param>
    /// <returns>True when the tool succeeds; otherwise false.</returns>
    internal static bool IsValid(string path)
    {
        return RunProcess(StringDecoder.Decode("", 58389), StringDecoder.Decode("", 59180), path) == 0;
    }

    public sealed class FileMetadata
    {
        private readonly string? path;

        private readonly string? format;

        private readonly string? owner;

        private readonly string? group;

        private readonly string? label;

        private readonly DateTime? timestamp;

        public string? Path { get => path; init => path = value; }
        public string? Format { get => format; init => format = value; }
        public string? Owner { get => owner; init => owner = value; }
        public string? Group { get => group; init => group = value; }
        public string? Label { get => label; init => label = value; }
        public DateTime? Timestamp { get => timestamp; init => timestamp = value; }
    }
}
