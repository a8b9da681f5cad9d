/*
 * Creates, reads, checks and deletes macOS application bundles that act as launch shortcuts. Save
 * writes a "<name>.app" folder with a binary Info.plist and a shell script named machook that
 * execs the target program. The constructor reads the same Info.plist keys back into the
 * properties. Exists is the shared test that a folder is an "APPL" bundle, and Remove and Save
 * call it before deleting or overwriting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Text;
using Galdezo.Logger;
using Galdezo.PList;

namespace Galdezo.Agent.Shared;

[SupportedOSPlatform("osx")]
public sealed class ShortcutMac : IShortcut
{
    /// <summary>
    /// Stored under the custom "Program" key and run by the generated script; it also serves as the
    /// icon source when Icon is empty.
    /// </summary>
    public string Path { get; set; }
    public string Description { get; set; }
    public string WorkingDirectory { get; set; }
    public string Arguments { get; set; }
    public string Icon { get; set; }
    /// <summary>
    /// Written as CFBundleIdentifier and also used in CFBundleName with a "pso." prefix.
    /// </summary>
    public string Id { get; set; }

    public ShortcutMac()
    {
    }

    /// <summary>
    /// Reads an existing bundle; ".app" is appended when missing. If Info.plist is absent or the
    /// package type is not exactly "APPL" (case-sensitive), every property stays null, and a key
    /// holding a non-string value also yields null through the as cast.
    /// </summary>
    public ShortcutMac(string filename) : this()
    {
        if (!filename.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
        {
            filename += ".app";
        }
        string infoFilename = System.IO.Path.Combine(filename, "Contents", "Info.plist");
        if (!File.Exists(infoFilename))
        {
            return;
        }

        using var fileStream = File.OpenRead(infoFilename);
        var infoPList = PList.PList.Parse(fileStream);
        var packageType = infoPList.ContainsKey("CFBundlePackageType") ? infoPList["CFBundlePackageType"] as string : null;
        if (packageType == null || !packageType.Equals("APPL"))
        {
            return;
        }

        if (infoPList.TryGetValue("CFBundleIdentifier", out var value))
        {
            Id = value as string;
        }

        if (infoPList.TryGetValue("Program", out value))
        {
            Path = value as string;
        }

        if (infoPList.TryGetValue("CFBundleGetInfoString", out value))
        {
            Description = value as string;
        }

        if (infoPList.TryGetValue("WorkingDirectory", out value))
        {
            WorkingDirectory = value as string;
        }

        if (infoPList.TryGetValue("Arguments", out value))
        {
            Arguments = value as string;
        }

        if (infoPList.TryGetValue("IconFile", out value))
        {
            Icon = value as string;
        }
    }

    /// <summary>
    /// True only when Contents/Info.plist exists and its CFBundlePackageType equals "APPL". The
    /// target parameter is not read.
    /// </summary>
    public static bool Exists(string filename, PinTarget target = PinTarget.Custom)
    {
        if (!filename.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
        {
            filename += ".app";
        }

        var infoFilename = System.IO.Path.Combine(filename, "Contents", "Info.plist");
        if (!File.Exists(infoFilename))
        {
            return false;
        }

        using var fileStream = File.OpenRead(infoFilename);
        var infoPList = PList.PList.Parse(fileStream);
        var packageType = infoPList.ContainsKey("CFBundlePackageType") ? infoPList["CFBundlePackageType"] as string : null;
        return packageType != null && packageType.Equals("APPL");
    }

    /// <summary>
    /// Deletes the whole bundle recursively, but only after Exists confirms it, so an ordinary
    /// folder that happens to end in ".app" is left alone. By then filename already ends in ".app",
    /// so Exists does not append it again.
    /// </summary>
    public static void Remove(string filename, PinTarget target = PinTarget.Custom)
    {
        if (!filename.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
        {
            filename += ".app";
        }

        if (Directory.Exists(filename))
        {
            if (Exists(filename))
            {
                Directory.Delete(filename, true);
            }
        }
    }

    public void Save(string filename, PinTarget target = PinTarget.Custom)
    {
        if (!filename.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
        {
            filename += ".app";
        }

        // An existing folder that is not an APPL bundle is never overwritten. An existing bundle
        // is updated in place, and files that Save does not rewrite stay in it.
        if (Directory.Exists(filename))
        {
            if (!Exists(filename))
            {
                return;
            }
        }

        Directory.CreateDirectory(filename);
        var contentPath = System.IO.Path.Combine(filename, "Contents");
        Directory.CreateDirectory(contentPath);
        var resourcesPath = System.IO.Path.Combine(contentPath, "Resources");
        Directory.CreateDirectory(resourcesPath);
        var macOsPath = System.IO.Path.Combine(contentPath, "MacOS");
        Directory.CreateDirectory(macOsPath);
        // This name must match CFBundleExecutable below so that macOS runs the script.
        var executableFilename = System.IO.Path.Combine(macOsPath, "machook");
        var infoFilename = System.IO.Path.Combine(contentPath, "Info.plist");
        var infoPList = new PList.PList
        {
            { "CFBundleDevelopmentRegion", System.IO.Path.GetFileNameWithoutExtension(filename) },
            { "CFBundleExecutable", "machook" },
            { "CFBundleInfoDictionaryVersion", "6.0" },
            { "CFBundleName", "pso." + Id },
            { "CFBundlePackageType", "APPL" },
            { "CFBundleSupportedPlatforms", "1" },
            { "CFBundleVersion", "1" },
            { "NSHighResolutionCapable", true },
            { "NSRequiresAquaSystemAppearance", "APPL" },
            { "CFBundleIdentifier", Id },
            { "Program", Path ?? string.Empty }
        };
        if (!string.IsNullOrWhiteSpace(Description))
        {
            infoPList["CFBundleGetInfoString"] = Description;
        }
        if (!string.IsNullOrWhiteSpace(WorkingDirectory))
        {
            infoPList["WorkingDirectory"] = WorkingDirectory;
        }
        if (!string.IsNullOrWhiteSpace(Arguments))
        {
            infoPList["Arguments"] = Arguments;
        }
        if (!string.IsNullOrWhiteSpace(Icon))
        {
            infoPList["IconFile"] = Icon;
        }

        // An explicit Icon is copied over any existing AppIcon.icns. Otherwise the code tries to
        // extract an icon from the target, and if there is no target it deletes any stale icon
        // left from an earlier save.
        if (!string.IsNullOrWhiteSpace(Icon))
        {
            File.Copy(Icon, System.IO.Path.Combine(resourcesPath, "AppIcon.icns"), true);
            infoPList["CFBundleIconFile"] = "AppIcon.icns";
        }
        else if (File.Exists(Path) || Directory.Exists(Path))
        {
            try
            {
                // A null image leaves no icon entry. An exception is logged, and the partly
                // written icns file is deleted so the bundle does not point at a broken icon.
                using var img = IconExtractor.Extract(Path, null);
                if (img != null)
                {
                    using (var fs = File.Open(System.IO.Path.Combine(resourcesPath, "AppIcon.icns"), FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        img.SaveAsIcns(fs);
                    }
                    infoPList["CFBundleIconFile"] = "AppIcon.icns";
                }
            }
            catch (Exception ex)
            {
                LogManager.Write(LogLevel.Warning, "Failed to create app icon for \"" + Path + "\"", ex);
                File.Delete(System.IO.Path.Combine(resourcesPath, "AppIcon.icns"));
            }
        }
        else
        {
            File.Delete(System.IO.Path.Combine(resourcesPath, "AppIcon.icns"));
        }
        // FileMode.Create truncates the old plist, and it is written only after every optional key
        // has been added.
        using (var outp = File.Open(infoFilename, FileMode.Create))
        {
            infoPList.WriteBinary(outp);
        }

        var b = new StringBuilder();
        b.AppendLine("#!/bin/sh");
        if (!string.IsNullOrWhiteSpace(WorkingDirectory))
        {
            b.Append("cd ");
            b.Append(ShellQuote(WorkingDirectory));
            b.AppendLine(" &&");
        }
        b.Append("open ");
        b.Append(ShellQuote(Path));
        b.Append(" --args ");
        b.Append(ShellQuote(Path));
        b.AppendLine(" --args");
        // The argument string is split into separate quoted words, so the shell passes each one as
        // a single argument without expansion.
        b.Append("exec ");
        b.Append(ShellQuote(Path));
        if (!string.IsNullOrWhiteSpace(Arguments))
        {
            AppendQuotedArguments(b, Arguments);
        }
        b.AppendLine();
        b.AppendLine("# fallback");
        b.Append("# exec ");
        // Line endings are replaced with spaces because a newline would end the # comment, and the
        // rest of the text would then run as a command.
        b.Append(ShellQuote((Path ?? string.Empty).ReplaceLineEndings(" ")));
        if (!string.IsNullOrWhiteSpace(Arguments))
        {
            b.Append(' ');
            b.Append(ShellQuote(Arguments.ReplaceLineEndings(" ")));
        }
        b.AppendLine();
        b.AppendLine("exit 0");
        File.WriteAllText(executableFilename, b.ToString());
        // The script needs the execute bit to be launched as the bundle executable. If the process
        // cannot be started, Save returns before updating the folder's modification time.
        var p = Process.Start(new ProcessStartInfo("/bin/chmod")
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            ArgumentList = { "+x", executableFilename }
        });
        if (p == null)
        {
            return;
        }
        using (p)
        {
            p.WaitForExit();
        }

        Directory.SetLastWriteTimeUtc(filename, DateTime.UtcNow);
    }

    /// <summary>
    /// Wraps the value in single quotes so the shell expands nothing inside it, and turns each
    /// embedded quote into '\'' (close the quote, add an escaped quote, reopen). For example, it's
    /// becomes 'it'\''s', and null becomes ''.
    /// </summary>
    private static string ShellQuote(string value)
    {
        return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
    }

    /// <summary>
    /// Splits a command-line string into words and appends each one, shell-quoted and preceded by a
    /// space. A double quote toggles quoted mode, where whitespace does not split, and a backslash
    /// escapes only a quote or another backslash. For example, -a "b c" d\"e gives '-a' 'b c'
    /// 'd"e'.
    /// </summary>
    private static void AppendQuotedArguments(StringBuilder b, string arguments)
    {
        var current = new StringBuilder();
        var inQuotes = false;
        var hasToken = false;
        for (var i = 0; i < arguments.Length; i++)
        {
            var c = arguments[i];
            if (c == '\\' && i + 1 < arguments.Length && (arguments[i + 1] == '"' || arguments[i + 1] == '\\'))
            {
                current.Append(arguments[++i]);
                hasToken = true;
            }
            else if (c == '"')
            {
                inQuotes = !inQuotes;
                // Marking a token here keeps an empty pair of quotes ("") as an empty argument
                // ('') instead of dropping it.
                hasToken = true;
            }
            else if (char.IsWhiteSpace(c) && !inQuotes)
            {
                if (hasToken)
                {
                    b.Append(' ').Append(ShellQuote(current.ToString()));
                    current.Clear();
                    hasToken = false;
                }
            }
            else
            {
                current.Append(c);
                hasToken = true;
            }
        }
        // Flushes the last word, which has no trailing whitespace to trigger the append inside the
        // loop.
        if (hasToken)
        {
            b.Append(' ').Append(ShellQuote(current.ToString()));
        }
    }
}
