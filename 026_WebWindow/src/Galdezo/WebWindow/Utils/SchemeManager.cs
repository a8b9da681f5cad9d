using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace Galdezo.WebWindow.Utils
{
    /// <summary>
    /// Tells whether the system has a program for URLs of a scheme (Windows: a registered URL protocol;
    /// elsewhere: a default x-scheme-handler that xdg-mime names).
    /// </summary>
    public static class SchemeManager
    {
        public static bool Supported(string scheme)
        {
            if (string.IsNullOrWhiteSpace(scheme))
            {
                return false;
            }
            if (OperatingSystem.IsWindows())
            {
                using RegistryKey key = Registry.ClassesRoot.OpenSubKey(scheme);
                return key?.GetValue("URL Protocol") != null;
            }
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo("xdg-mime", $"query default x-scheme-handler/{scheme}")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };
                using Process process = Process.Start(startInfo);
                string handler = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 0 && handler.Trim().Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
