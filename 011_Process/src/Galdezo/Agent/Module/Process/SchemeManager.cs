using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Galdezo.Agent.Module.Process;

/// <summary>
/// Tells whether the device has a program for a URL scheme: Windows by the scheme's "URL Protocol"
/// class in the registry, macOS by asking Launch Services, Linux by xdg-mime.
/// </summary>
internal static class SchemeManager
{
    internal static bool Supported(string scheme)
    {
        if (scheme is "http" or "https")
            return true;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            using var key = Registry.ClassesRoot.OpenSubKey(scheme);
            return key?.GetValue("URL Protocol") != null;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return Run("osascript", "-l", "JavaScript", "-e", $"ObjC.import('AppKit'); $.NSWorkspace.sharedWorkspace.URLForApplicationToOpenURL($.NSURL.URLWithString('{scheme}:')) ? 'yes' : ''") == "yes";

        return !string.IsNullOrEmpty(Run("xdg-mime", "query", "default", "x-scheme-handler/" + scheme));
    }

    private static string Run(string file, params string[] arguments)
    {
        try
        {
            var start = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in arguments)
                start.ArgumentList.Add(argument);
            using var process = System.Diagnostics.Process.Start(start);
            if (process == null)
                return "";
            string output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return process.ExitCode == 0 ? output : "";
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return "";
        }
    }
}
