/*
 * Starts a script under an interpreter chosen by script engine and operating system, and returns
 * the running process's ProcessMonitor. StartScript fills a ProcessStartInfo, then sets FileName
 * and Arguments per engine: optional engine parameters plus a separator, an engine-specific
 * prefix, the script path, a separator, then the script parameters. For PowerShellCore the
 * interpreter path is looked up when needed, from the registry on Windows or by running a lookup
 * process on macOS and Linux. Any engine that leaves FileName empty makes StartScript throw before
 * a process starts.
 */
#nullable disable

using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;
using Galdezo.Agent.Module.Process;
using Galdezo.Agent.Shared;
using Galdezo.Logger;

internal static class ScriptLauncher
{
    /// <summary>
    /// The redirect flag only takes effect when display is Hidden. ContentScript passes true unless
    /// it is checking the exit code, so it can read standard output.
    /// </summary>
    internal static ProcessMonitor StartScript(ScriptEngine engine, string engineParameters, string scriptPath, string parameters, string directory, ProcessDisplay display = ProcessDisplay.Hidden, NetworkCredential credential = null, bool redirect = false)
    {
        // A non-Hidden display switches to shell execute, which cannot redirect streams, so
        // redirection is tied to Hidden. The window style is cast straight from the ProcessDisplay
        // value, so the two enums must share numeric values.
        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            UseShellExecute = display != ProcessDisplay.Hidden,
            WindowStyle = (ProcessWindowStyle)display,
            RedirectStandardInput = display == ProcessDisplay.Hidden && redirect,
            RedirectStandardOutput = display == ProcessDisplay.Hidden && redirect,
            RedirectStandardError = display == ProcessDisplay.Hidden && redirect,
            CreateNoWindow = display == ProcessDisplay.Hidden
        };

        // DoNotVerify returns the path without checking that it exists. The Windows cases join
        // their interpreter name onto this folder.
        string systemDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System, Environment.SpecialFolderOption.DoNotVerify);
        switch (engine)
        {
            case ScriptEngine.Batch:
            // Engine values without their own case fall through to the Batch handling. On
            // non-Windows systems that leaves FileName empty and ends in the exception below.
            default:
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    startInfo.FileName = Path.Combine(systemDirectory, StringDecryptor.DecryptString("", 63189));
                    // With engine parameters "-x" and parameters "a b", Arguments becomes "-x",
                    // separator, prefix, script path, separator, "a b". Whitespace-only engine
                    // parameters are dropped together with their separator, and null parameters
                    // concatenate as empty.
                    startInfo.Arguments = (!string.IsNullOrWhiteSpace(engineParameters) ? engineParameters + StringDecryptor.DecryptString("", 59380) : string.Empty) + StringDecryptor.DecryptString("", 60308) + scriptPath + StringDecryptor.DecryptString("", 60264) + parameters;
                }

                break;

            case ScriptEngine.PowerShell:
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    startInfo.FileName = Path.Combine(systemDirectory, StringDecryptor.DecryptString("", 60341));
                    startInfo.Arguments = (!string.IsNullOrWhiteSpace(engineParameters) ? engineParameters + StringDecryptor.DecryptString("", 59380) : string.Empty) + StringDecryptor.DecryptString("", 58199) + scriptPath + StringDecryptor.DecryptString("", 60264) + parameters;
                }

                break;

            case ScriptEngine.VBScript:
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    startInfo.FileName = Path.Combine(systemDirectory, StringDecryptor.DecryptString("", 62376));
                    startInfo.Arguments = (!string.IsNullOrWhiteSpace(engineParameters) ? engineParameters + StringDecryptor.DecryptString("", 59380) : string.Empty) + StringDecryptor.DecryptString("", 58618) + scriptPath + StringDecryptor.DecryptString("", 60264) + parameters;
                }

                break;

            case ScriptEngine.Bash:
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    // Unlike the Windows cases, FileName is used as given rather than joined onto
                    // the system directory.
                    startInfo.FileName = StringDecryptor.DecryptString("", 61453);
                    startInfo.Arguments = (!string.IsNullOrWhiteSpace(engineParameters) ? engineParameters + StringDecryptor.DecryptString("", 59380) : string.Empty) + StringDecryptor.DecryptString("", 58618) + scriptPath + StringDecryptor.DecryptString("", 60264) + parameters;
                }

                break;

            case ScriptEngine.Zsh:
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    startInfo.FileName = StringDecryptor.DecryptString("", 58866);
                    startInfo.Arguments = (!string.IsNullOrWhiteSpace(engineParameters) ? engineParameters + StringDecryptor.DecryptString("", 59380) : string.Empty) + StringDecryptor.DecryptString("", 58618) + scriptPath + StringDecryptor.DecryptString("", 60264) + parameters;
                }

                break;

            case ScriptEngine.JavaScript:
                // JavaScript reuses other interpreters with a different prefix. On macOS it uses
                // the AppleScript interpreter, and on Windows the VBScript interpreter. Linux
                // leaves FileName empty.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    startInfo.FileName = StringDecryptor.DecryptString("", 58735);
                    startInfo.Arguments = (!string.IsNullOrWhiteSpace(engineParameters) ? engineParameters + StringDecryptor.DecryptString("", 59380) : string.Empty) + StringDecryptor.DecryptString("", 62829) + scriptPath + StringDecryptor.DecryptString("", 60264) + parameters;
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    startInfo.FileName = Path.Combine(systemDirectory, StringDecryptor.DecryptString("", 62376));
                    startInfo.Arguments = (!string.IsNullOrWhiteSpace(engineParameters) ? engineParameters + StringDecryptor.DecryptString("", 59380) : string.Empty) + StringDecryptor.DecryptString("", 58722) + scriptPath + StringDecryptor.DecryptString("", 60264) + parameters;
                }

                break;

            case ScriptEngine.AppleScript:
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    startInfo.FileName = StringDecryptor.DecryptString("", 58735);
                    startInfo.Arguments = (!string.IsNullOrWhiteSpace(engineParameters) ? engineParameters + StringDecryptor.DecryptString("", 59380) : string.Empty) + StringDecryptor.DecryptString("", 59981) + scriptPath + StringDecryptor.DecryptString("", 60264) + parameters;
                }

                break;

            case ScriptEngine.PowerShellCore:
                // Arguments are set on every OS. FileName comes from a lookup that returns an
                // empty string on failure or on an unsupported OS, which the check below turns
                // into an exception.
                startInfo.Arguments = (!string.IsNullOrWhiteSpace(engineParameters) ? engineParameters + StringDecryptor.DecryptString("", 59380) : string.Empty) + StringDecryptor.DecryptString("", 58199) + scriptPath + StringDecryptor.DecryptString("", 60264) + parameters;
                startInfo.FileName = GetPowerShellCorePath();
                break;
        }

        // This single check covers engines unsupported on the current OS as well as failed
        // PowerShellCore lookups. The message embeds the engine name.
        if (string.IsNullOrEmpty(startInfo.FileName))
        {
            throw new AgentException($"{StringDecryptor.DecryptString("", 60416)}{engine}{StringDecryptor.DecryptString("", 60803)}");
        }

        // A null or empty directory makes the script's own folder the working directory.
        startInfo.WorkingDirectory = string.IsNullOrEmpty(directory) ? Path.GetDirectoryName(scriptPath) : directory;

        // Credentials are applied only on Windows. Elsewhere a supplied credential is ignored and
        // the process runs as the current user.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && credential != null)
        {
            startInfo.LoadUserProfile = false;
            startInfo.UserName = credential.UserName;
            startInfo.Password = credential.SecurePassword;
            startInfo.Domain = credential.Domain;
        }

        return ProcessMonitor.Execute(startInfo, true);
    }

    /// <summary>
    /// Returns an empty string on any OS other than Windows, macOS or Linux.
    /// </summary>
    private static string GetPowerShellCorePath()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return GetPowerShellCorePathFromRegistry();
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return LocateExecutable(StringDecryptor.DecryptString("", 59779));
        }

        return string.Empty;
    }

    [SupportedOSPlatform("windows")]
    private static string GetPowerShellCorePathFromRegistry()
    {
        // If the key is missing, OpenSubKey returns null and GetValue throws. A missing value
        // makes ToString throw. Both are caught, logged and turned into an empty string.
        try
        {
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(StringDecryptor.DecryptString("", 63209), false);
            return Path.Combine(key.GetValue(StringDecryptor.DecryptString("", 63550)).ToString(), StringDecryptor.DecryptString("", 57898));
        }
        catch (Exception exception)
        {
            LogManager.Write(LogLevel.Error, StringDecryptor.DecryptString("", 59504), exception);
        }

        return string.Empty;
    }

    [SupportedOSPlatform("osx")]
    [SupportedOSPlatform("linux")]
    private static string LocateExecutable(string name)
    {
        try
        {
            // The helper process takes two fixed arguments followed by the name to find, and its
            // standard output is captured.
            System.Diagnostics.Process process = new System.Diagnostics.Process
            {
                StartInfo = { UseShellExecute = false, RedirectStandardOutput = true, FileName = StringDecryptor.DecryptString("", 59779), CreateNoWindow = true, ArgumentList = { StringDecryptor.DecryptString("", 63134), StringDecryptor.DecryptString("", 58600), name } }
            };
            process.Start();
            // Standard output is read to the end before WaitForExit, so a full pipe buffer cannot
            // block the child while this thread waits on it.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            // Only trailing line breaks are removed. If the lookup prints nothing, the empty
            // result makes StartScript throw.
            return output.TrimEnd('\r', '\n');
        }
        catch (Exception exception)
        {
            // Any failure here, such as the helper not starting, is logged and yields an empty
            // path.
            LogManager.Write(LogLevel.Error, StringDecryptor.DecryptString("", 61831), exception);
        }

        return string.Empty;
    }
}
