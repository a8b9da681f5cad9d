/*
 * Launches the executable at Configuration.ShellAPIPath through the OS shell, with its own folder
 * as the working directory, and returns the started process. Windows and macOS get identical
 * settings, and any other platform throws NotImplementedException.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Galdezo.Agent.Config;

namespace Galdezo.Agent.Shared;

public static class ShellAPI
{
    public static Process Start(params string[] args)
    {
        ProcessStartInfo psi;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            psi = new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = Configuration.ShellAPIPath,
                WorkingDirectory = Path.GetDirectoryName(Configuration.ShellAPIPath),
            };
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            psi = new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = Configuration.ShellAPIPath,
                WorkingDirectory = Path.GetDirectoryName(Configuration.ShellAPIPath),
            };
        }
        else
        {
            throw new NotImplementedException();
        }

        // Each element is added to ArgumentList as a separate argument, so values containing
        // spaces need no quoting by the caller.
        foreach (var a in args)
        {
            psi.ArgumentList.Add(a);
        }

        return Process.Start(psi)!;
    }
}
