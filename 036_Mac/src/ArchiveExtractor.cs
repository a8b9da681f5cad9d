using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Galdezo.Agent.Shared;
using Galdezo.Logger;
using Galdezo.Vfs;

/// <summary>
/// Provides helpers for extracting archive and disk image payloads.
/// </summary>
internal static class ArchiveExtractor
{
    /// <summary>
    /// Identifies the type of a source file.
    /// </summary>
    private enum ArchiveType
    {
        Unknown = 0,
        Zip = 1,
        Tar = 2,
        Cab = 3,
        DiskImage = 4
    }

    /// <summary>
    /// Determines the type from a source file and optional extension override.
    /// </summary>
    /// <param name="sourcePath">Source file path.</param>
    /// <param name="extension">Optional extension override.</param>
    /// <returns>The detected type.</returns>
    private static ArchiveType GetArchiveType(string? sourcePath, string? extension)
    {
        if (string.IsNullOrEmpty(extension))
        {
            return string.IsNullOrEmpty(sourcePath) ? ArchiveType.Unknown : GetArchiveType(null, Path.GetExtension(sourcePath));
        }

        if (extension[0] == '.')
        {
            extension = extension.Substring(1);
        }

        string normalized = extension.ToLowerInvariant();
        if (normalized == StringDecoder.Decode("", 62446))
        {
            return ArchiveType.Zip;
        }

        if (normalized == StringDecoder.Decode("", 63325) || normalized == StringDecoder.Decode("", 62112))
        {
            return ArchiveType.Tar;
        }

        if (normalized == StringDecoder.Decode("", 62375))
        {
            return ArchiveType.Cab;
        }

        if (normalized == StringDecoder.Decode("", 60405))
        {
            return ArchiveType.DiskImage;
        }

        return ArchiveType.Unknown;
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
    /// Copies matching directories from an extracted tree to the destination root and processes package files found there.
    /// </summary>
    /// <param name="sourceRoot">Source extraction root.</param>
    /// <param name="destinationRoot">Destination root.</param>
    private static void CopyPayload(string sourceRoot, string destinationRoot)
    {
        VfsDirectory sourceDirectory = VfsDirectory.Open(sourceRoot);
        foreach (VfsDirectory directory in sourceDirectory.GetDirectories())
        {
            if (!directory.Name.EndsWith(StringDecoder.Decode("", 61794), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            VfsDirectory target = VfsDirectory.Open(VfsDirectory.Open(destinationRoot).Combine(directory.Name));
            Galdezo.Logger.LogManager.Write(LogLevel.Info, StringDecoder.Decode("", 61539) + directory.Name + StringDecoder.Decode("", 60425) + target.FullName + StringDecoder.Decode("", 60138));
            if (target.Exists)
            {
                try
                {
                    target.Delete(StringDecoder.Decode("", 63458));
                }
                catch
                {
                }
            }

            if (directory.Native && target.Native)
            {
                if (RunProcess(StringDecoder.Decode("", 61056), StringDecoder.Decode("", 62895), directory.FullName, target.FullName) != 0)
                {
                    directory.CopyTo(target, CopyPolicy.Always);
                }
            }
            else
            {
                directory.CopyTo(target, CopyPolicy.Always);
            }
        }

        foreach (VfsFile file in sourceDirectory.GetFiles())
        {
            if (PackageTools.IsPackageExtension(Path.GetExtension(file.Name)))
            {
                PackageTools.ConvertToPackage(file.FullName, StringDecoder.Decode("", 60663), StringDecoder.Decode("", 57381));
            }
        }
    }

    /// <summary>
    /// Extracts a zip source with an external tool into a temporary directory and copies its payload.
    /// </summary>
    /// <param name="sourcePath">Source file path.</param>
    /// <param name="destinationRoot">Destination root.</param>
    /// <returns>True when extraction succeeds; otherwise false.</returns>
    private static bool ExtractZip(string sourcePath, string destinationRoot)
    {
        VfsDirectory tempDirectory = VfsDirectory.Open(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + StringDecoder.Decode("", 59192)));
        tempDirectory.Create();
        try
        {
            if (RunProcess(StringDecoder.Decode("", 57884), StringDecoder.Decode("", 63730), VfsFile.Open(sourcePath).FullName, StringDecoder.Decode("", 59811), tempDirectory.FullName) != 0)
            {
                throw new Exception(StringDecoder.Decode("", 62716));
            }

            CopyPayload(tempDirectory.FullName, destinationRoot);
        }
        catch (Exception exception)
        {
            Galdezo.Logger.LogManager.Write(LogLevel.Error, StringDecoder.Decode("", 60590), exception);
            return false;
        }
        finally
        {
            tempDirectory.Delete();
        }

        return true;
    }

    /// <summary>
    /// Extracts a tar source with an external tool into a temporary directory and copies its payload.
    /// </summary>
    /// <param name="sourcePath">Source file path.</param>
    /// <param name="destinationRoot">Destination root.</param>
    /// <returns>True when extraction succeeds; otherwise false.</returns>
    private static bool ExtractTar(string sourcePath, string destinationRoot)
    {
        VfsDirectory tempDirectory = VfsDirectory.Open(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + StringDecoder.Decode("", 58030)));
        tempDirectory.Create();
        try
        {
            if (RunProcess(StringDecoder.Decode("", 59720), StringDecoder.Decode("", 62784), VfsFile.Open(sourcePath).FullName, StringDecoder.Decode("", 61905), tempDirectory.FullName) != 0)
            {
                throw new Exception(StringDecoder.Decode("", 61607));
            }

            CopyPayload(tempDirectory.FullName, destinationRoot);
        }
        catch (Exception exception)
        {
            Galdezo.Logger.LogManager.Write(LogLevel.Error, StringDecoder.Decode("", 58731), exception);
            return false;
        }
        finally
        {
            tempDirectory.Delete();
        }

        return true;
    }

    /// <summary>
    /// Attaches a disk image to a temporary mount point and copies its payload.
    /// </summary>
    /// <param name="sourcePath">Disk image path.</param>
    /// <param name="destinationRoot">Destination root.</param>
    /// <returns>True when extraction succeeds; otherwise false.</returns>
    private static bool ExtractDiskImage(string sourcePath, string destinationRoot)
    {
        string mountPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + StringDecoder.Decode("", 61247));
        VfsDirectory mountDirectory = VfsDirectory.Open(mountPath);
        mountDirectory.Create();
        string imagePath = VfsFile.Open(sourcePath).FullName;
        VirtualDiskManager.Attach(imagePath, mountPath, true);
        try
        {
            CopyPayload(mountPath, destinationRoot);
        }
        catch (Exception exception)
        {
            Galdezo.Logger.LogManager.Write(LogLevel.Error, StringDecoder.Decode("", 61505), exception);
            return false;
        }
        finally
        {
            VirtualDiskManager.Detach(imagePath, mountPath);
            mountDirectory.Delete();
        }

        return true;
    }

    /// <summary>
    /// Extracts a source file and exposes its payload under a destination root.
    /// </summary>
    /// <param name="sourcePath">Source file path.</param>
    /// <param name="destinationRoot">Destination root.</param>
    /// <param name="extension">Optional extension override.</param>
    /// <returns>True when the payload was extracted; otherwise false.</returns>
    internal static bool Extract(string sourcePath, string destinationRoot = "/", string? extension = null)
    {
        switch (GetArchiveType(sourcePath, extension))
        {
            case ArchiveType.Zip:
                return ExtractZip(sourcePath, destinationRoot);
            case ArchiveType.Tar:
                return ExtractTar(sourcePath, destinationRoot);
            case ArchiveType.DiskImage:
                return ExtractDiskImage(sourcePath, destinationRoot);
            default:
                Galdezo.Logger.LogManager.Write(LogLevel.Error, StringDecoder.Decode("", 57697));
                return false;
        }
    }
}
