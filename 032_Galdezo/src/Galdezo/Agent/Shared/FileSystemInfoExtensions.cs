/*
 * Applies ownership and permissions to files and directories for three audiences (the agent, the
 * active user and everyone) and can mark files executable. On Windows, Secure builds a fresh,
 * non-inherited access list owned by Administrators, grants the agent's rights to both
 * Administrators and LocalSystem, and adds optional rules for the user's SID and the world SID. On
 * macOS and Linux it packs the same three permission sets into a Unix mode through toMode and bit
 * shifts, then calls chmod followed by chown. Failures are logged and reported as false rather
 * than thrown.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

using Galdezo.Logger;

namespace Galdezo.Agent.Shared;

public static class FileSystemInfoExtensions
{
    /// <summary>
    /// Runs an executable directly, without a shell, waits for it to finish and returns its exit
    /// code, or -1 when no process was started. Null arguments are skipped so callers can pass
    /// optional values.
    /// </summary>
    private static int launch(string path, params string?[] args)
    {
        var pi = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };

        foreach (var arg in args)
        {
            if (arg == null)
            {
                continue;
            }

            pi.ArgumentList.Add(arg);
        }

        using var p = Process.Start(pi);

        if (p == null)
        {
            return -1;
        }

        p.WaitForExit();

        return p.ExitCode;
    }

    [SupportedOSPlatform("osx")]
    [SupportedOSPlatform("linux")]
    private static int toMode(FileSystemInfo pathInfo, FileSystemPermissions permissions)
    {
        var mode = 0;
        var isDir = pathInfo is DirectoryInfo;

        if (permissions.HasFlag(FileSystemPermissions.Read))
        {
            mode |= 0x100; // S_IRUSR

            if (isDir)
            {
                mode |= 0x40; // S_IXUSR
            }
        }

        if (permissions.HasFlag(FileSystemPermissions.Write))
        {
            mode |= 0x80; // S_IWUSR
        }

        return mode;
    }

    /// <summary>
    /// Only macOS runs chmod +x, and the result is true only when chmod exits with 0; every other
    /// platform, Linux included, returns true without touching the file.
    /// </summary>
    public static bool MakeExecutable(this FileInfo pathInfo)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            var result = launch("/bin/chmod", "+x", pathInfo.FullName);

            return result == 0;
        }
        else
        {
            return true;
        }
    }

    /// <summary>
    /// Sets permission on a file.
    /// </summary>
    /// <param name="pathInfo">The file to secure.</param>
    /// <param name="agentPermissions">The permissions that should be assigned to the Agent which is responsible for creating the file. Requires ReadWrite which includes ChangePermission rights.</param>
    /// <param name="userPermissions">The permissions that should be assigned to the active user.</param>
    /// <param name="everyonePermissions">The permissions that should be assigned to everyone.</param>
    /// <param name="context">Contextual information about the user.</param>
    /// <returns><c>True</c> if succeeded; otherwise <c>False</c>.</returns>    
    public static bool Secure(this FileSystemInfo pathInfo, FileSystemPermissions agentPermissions, FileSystemPermissions userPermissions, FileSystemPermissions everyonePermissions, UserSessionContext context)
    {
        try
        {
            if (!pathInfo.Exists)
            {
                LogManager.Write(LogLevel.Error, $"Unable to secure file '{pathInfo.FullName}'; file does not exist");

                return false;
            }

            // User permissions need a user principal, so a null context or empty UserID fails
            // here. User permissions of None are allowed without one, which is what the
            // two-argument overload relies on.
            if (string.IsNullOrEmpty(context?.UserID) && userPermissions != FileSystemPermissions.None)
            {
                LogManager.Write(LogLevel.Error, $"Unable to secure file '{pathInfo.FullName}'; no user principal was received and the specified user permissions are not empty");

                return false;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                FileSystemSecurity fileSecurity;
                InheritanceFlags inheritanceFlags;
                PropagationFlags propagationFlags;

                // Files get no inheritance; directories pass their rules down to child containers
                // and files.
                if (pathInfo is FileInfo)
                {
                    fileSecurity = new FileSecurity();
                    inheritanceFlags = InheritanceFlags.None;
                    propagationFlags = PropagationFlags.None;
                }
                else if (pathInfo is DirectoryInfo)
                {
                    fileSecurity = new DirectorySecurity();
                    inheritanceFlags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                    propagationFlags = PropagationFlags.None;
                }
                else
                {
                    LogManager.Write(LogLevel.Error, $"Unable to secure file '{pathInfo.FullName}'; unknown object type received");

                    return false;
                }

                // Protecting the ACL and discarding inherited rules means that only the rules
                // added below apply.
                fileSecurity.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

                var adminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

                fileSecurity.SetOwner(adminSid);
                fileSecurity.SetGroup(adminSid);

                var fileSystemRights = (FileSystemRights)0;

                // An agent with the ReadWrite flag gets full control. Otherwise the agent always
                // keeps ChangePermissions and TakeOwnership, so the rights on the path can still
                // be changed even when neither Read nor Write was granted.
                if (agentPermissions.HasFlag(FileSystemPermissions.ReadWrite))
                {
                    fileSystemRights |= FileSystemRights.FullControl; // NOTE: Implies A, Rdac, Write, Rx and T
                }
                else
                {
                    fileSystemRights |= FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

                    if (agentPermissions.HasFlag(FileSystemPermissions.Read))
                    {
                        fileSystemRights |= FileSystemRights.ReadAndExecute; // NOTE: Implies Rdac, Rx, S and Synchronize
                    }

                    if (agentPermissions.HasFlag(FileSystemPermissions.Write))
                    {
                        fileSystemRights |= FileSystemRights.Modify; // NOTE: Implied by FullControal; implies A, Rd, Rea?, Rda?, Write, Rdac and T
                    }
                }

                // The agent's rights are granted to both the built-in Administrators group and
                // LocalSystem.
                fileSecurity.ModifyAccessRule(AccessControlModification.Add, new FileSystemAccessRule(adminSid, fileSystemRights, inheritanceFlags, propagationFlags, AccessControlType.Allow), out _);
                fileSecurity.ModifyAccessRule(AccessControlModification.Add, new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), fileSystemRights, inheritanceFlags, propagationFlags, AccessControlType.Allow), out _);

                if (userPermissions != FileSystemPermissions.None)
                {
                    // The rights variable is reset so the user rule does not carry over the
                    // agent's rights; the everyone block below does the same.
                    fileSystemRights = (FileSystemRights)0;

                    if (userPermissions.HasFlag(FileSystemPermissions.Read))
                    {
                        fileSystemRights |= FileSystemRights.ReadAndExecute; // NOTE: Implies Rdac, Rx, S and Synchronize
                    }

                    if (userPermissions.HasFlag(FileSystemPermissions.Write))
                    {
                        fileSystemRights |= FileSystemRights.Modify; // NOTE: Implied by FullControal; implies A, Rd, Rea?, Rda?, Write, Rdac and T
                    }

                    // context.UserID is parsed as a SID string; a malformed value throws, is
                    // caught below, and the method returns false.
                    fileSecurity.ModifyAccessRule(AccessControlModification.Add, new FileSystemAccessRule(new SecurityIdentifier(context.UserID), fileSystemRights, inheritanceFlags, propagationFlags, AccessControlType.Allow), out _);
                }

                if (everyonePermissions != FileSystemPermissions.None)
                {
                    fileSystemRights = (FileSystemRights)0;

                    if (everyonePermissions.HasFlag(FileSystemPermissions.Read))
                    {
                        fileSystemRights |= FileSystemRights.ReadAndExecute; // NOTE: Implies Rdac, Rx, S and Synchronize
                    }

                    if (everyonePermissions.HasFlag(FileSystemPermissions.Write))
                    {
                        fileSystemRights |= FileSystemRights.Modify; // NOTE: Implied by FullControal; implies A, Rd, Rea?, Rda?, Write, Rdac and T
                    }

                    fileSecurity.ModifyAccessRule(AccessControlModification.Add, new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), fileSystemRights, inheritanceFlags, propagationFlags, AccessControlType.Allow), out _);
                }

                // Nothing is written to the path until this point; the cast matches the security
                // type chosen above for the same path type.
                if (pathInfo is FileInfo fileInfo)
                {
                    fileInfo.SetAccessControl((FileSecurity)fileSecurity);
                }
                else if (pathInfo is DirectoryInfo directoryInfo)
                {
                    directoryInfo.SetAccessControl((DirectorySecurity)fileSecurity);
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // Agent permissions land in the group bits (shifted by 3), user permissions in the
                // owner bits, and everyone's in the other bits (shifted by 6); chown later sets
                // the group to 0.
                var mode = 0;
                uint uid;

                mode |= toMode(pathInfo, agentPermissions) >> 3;

                if (userPermissions == FileSystemPermissions.None)
                {
                    // Without a user, root (uid 0) owns the path and the owner bits copy the
                    // agent's group bits. Example: agent Read and Write on a directory gives 0x38,
                    // this step makes 0x1F8, and everyone Read adds 0x140 >> 6 = 0x5, for a total
                    // of 0x1FD (octal 775).
                    mode |= mode << 3;
                    uid = 0;
                }
                else
                {
                    // Reached only when the earlier check has seen a non-empty UserID, which here
                    // must be a numeric uid; a non-numeric value throws and the method ends in
                    // false.
                    uid = uint.Parse(context?.UserID ?? "0");
                    mode |= toMode(pathInfo, userPermissions);
                }

                mode |= toMode(pathInfo, everyonePermissions) >> 6;

                {
                    // chmod runs before chown; a non-zero return is logged as errno and stops
                    // before ownership is changed.
                    var r = UnixFileNative.Chmod(pathInfo.FullName, mode);

                    if (r != 0)
                    {
                        LogManager.Write(LogLevel.Error, $"Unable to secure file '{pathInfo.FullName}'; errno is {r}");

                        return false;
                    }
                }

                {
                    // Ownership goes to uid, and the group is set to 0, which is the group whose
                    // bits carry the agent permissions.
                    var r = UnixFileNative.Chown(pathInfo.FullName, uid, 0);

                    if (r != 0)
                    {
                        LogManager.Write(LogLevel.Error, $"Unable to chown '{pathInfo.FullName}'; errno is {r}");

                        return false;
                    }
                }
            }
            else
            {
                throw new PlatformNotSupportedException();
            }

            // Reached only after every step for the current platform succeeded.
            LogManager.Write(LogLevel.Debug, $"Secured '{pathInfo.FullName}'; AgentPermissions={agentPermissions}; UserPermissions={userPermissions}; EveryonePermissions={everyonePermissions}, ");

            return true;
        }
        catch (Exception ex)
        {
            LogManager.Write(LogLevel.Error, $"Unable to secure file '{pathInfo.FullName}'", ex);

            return false;
        }
    }

    /// <summary>
    /// Sets permission on a file.
    /// </summary>
    /// <param name="pathInfo">The file to secure.</param>
    /// <param name="agentPermissions">The permissions that should be assigned to the Agent which is responsible for creating the file. Requires ReadWrite which includes ChangePermission rights.</param>
    /// <param name="everyonePermissions">The permissions that should be assigned to everyone.</param>
    /// <returns><c>True</c> if succeeded; otherwise <c>False</c>.</returns>    
    public static bool Secure(this FileSystemInfo pathInfo, FileSystemPermissions agentPermissions, FileSystemPermissions everyonePermissions)
    {
        // Secures the path for the agent and everyone only; passing None with a null context
        // satisfies the user-principal check.
        return pathInfo.Secure(agentPermissions, FileSystemPermissions.None, everyonePermissions, null);
    }
}
