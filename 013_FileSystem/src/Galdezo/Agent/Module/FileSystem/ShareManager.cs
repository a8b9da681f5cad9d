using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.Module.FileSystem;

/// <summary>
/// Connects and disconnects network shares: on Windows as (optionally lettered, optionally persistent)
/// network drives through mpr.dll, on macOS with mount_smbfs under /Volumes.
/// </summary>
internal static class ShareManager
{
    private const uint ResourceTypeDisk = 1;
    private const uint ConnectUpdateProfile = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetResource
    {
        public uint dwScope;
        public uint dwType;
        public uint dwDisplayType;
        public uint dwUsage;
        public string? lpLocalName;
        public string? lpRemoteName;
        public string? lpComment;
        public string? lpProvider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2W(ref NetResource netResource, string? password, string? userName, uint flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2W(string name, uint flags, bool force);

    internal static void Mount(Uri share, Credential? credential, Uri? drive, bool persistent)
    {
        NetworkCredential? network = credential?.ToNetworkCredential();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var resource = new NetResource
            {
                dwType = ResourceTypeDisk,
                lpLocalName = drive?.LocalPath.TrimEnd('\\', '/'),
                lpRemoteName = share.LocalPath
            };
            string? user = network == null ? null : string.IsNullOrEmpty(network.Domain) ? network.UserName : network.Domain + "\\" + network.UserName;
            int error = WNetAddConnection2W(ref resource, network?.Password, user, persistent ? ConnectUpdateProfile : 0);
            if (error != 0)
                throw new Win32Exception(error);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            string mountPoint = Path.Combine("/Volumes", Path.GetFileName(share.AbsolutePath.TrimEnd('/')));
            Directory.CreateDirectory(mountPoint);
            string login = network == null ? "" : Uri.EscapeDataString(network.UserName) + (string.IsNullOrEmpty(network.Password) ? "" : ":" + Uri.EscapeDataString(network.Password)) + "@";
            Run("mount_smbfs", "//" + login + share.Host + share.AbsolutePath, mountPoint);
        }
        else
        {
            throw new PlatformNotSupportedException();
        }
    }

    internal static void Unmount(Uri? path, Uri? drive, bool force)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            string name = drive?.LocalPath.TrimEnd('\\', '/') ?? path?.LocalPath ?? throw new ArgumentException("No drive or path to disconnect.");
            int error = WNetCancelConnection2W(name, ConnectUpdateProfile, force);
            if (error != 0)
                throw new Win32Exception(error);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            if (path == null)
                throw new ArgumentException("No path to disconnect.");
            string mountPoint = Path.Combine("/Volumes", Path.GetFileName(path.AbsolutePath.TrimEnd('/')));
            if (force)
                Run("umount", "-f", mountPoint);
            else
                Run("umount", mountPoint);
        }
        else
        {
            throw new PlatformNotSupportedException();
        }
    }

    private static void Run(string file, params string[] arguments)
    {
        var start = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardError = true };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new AgentException($"Could not start {file}.");
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new AgentException($"{file} failed ({process.ExitCode}): {error}");
    }
}
