/*
 * Installs an MSI package with msiexec through three handlers that run in order and share one
 * State object. The first runs on the device: it resolves the package and transform paths, uses
 * local files in place, and copies other files to temp files. When the action targets the user
 * session, it also applies Windows Installer policies and keeps the old values. The second runs in
 * the action's own context: it waits for any running installer, starts msiexec silently, stores
 * the exit code and accepts only success or restart codes. The third runs on the device: it
 * restores the policies and deletes the temp copies.
 */
using Galdezo.Agent.Shared;
using Galdezo.Agent.Shared.Win;
using Galdezo.Logger;
using Galdezo.Vfs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;

namespace Galdezo.Agent.Module.App.Win.Actions;

[SupportedOSPlatform("windows")]
public sealed class PathMSIInstall : ActionHandler<PathMSIInstall.Data, PathMSIInstall.State>
{
    public override string ConcurrencyScope { get; } = "";
    public override ActionConcurrencyMode ConcurrencyMode => ActionConcurrencyMode.Always;

    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        yield return new ActionContextHandler(ActionContext.Device, static ctx =>
        {
            // This is the hack we use to get the credential if required.
            Credential? credential = null;

            // The credential comes from the link on the ReturnCodeVariable attribute. Without that
            // link it stays null, and VfsFile.Open gets no network credential.
            if (ctx.Action.Attributes.TryGetValue(nameof(Data.ReturnCodeVariable), out var returnVariableAttr) && returnVariableAttr.Link != null)
            {
                credential = Shared.Agent.Instance.GetCredential(ctx.Environment, returnVariableAttr.Link.ID);
            }

            // Resolve the path.
            var path = ctx.Variables.Parse(ctx, ctx.Data.Path, true);
            // Entries keep this order in the TRANSFORMS value passed to msiexec, with the primary
            // Transform first.
            var transforms = new List<string>();
            // Resolve transform
            if (!string.IsNullOrEmpty(ctx.Data.Transform))
            {
                transforms.Add(ctx.Variables.Parse(ctx, ctx.Data.Transform, true));

                // AdditionalTransforms is read only when Transform is non-empty; otherwise it is
                // ignored entirely.
                if(ctx.Data.AdditionalTransforms != null) 
                    foreach(var transform in ctx.Data?.AdditionalTransforms) {
                        transforms.Add(ctx.Variables.Parse(ctx, transform, true));
                    }

            }

            // Find the file and potentially make it local.
            var file = VfsFile.Open(path, credential?.ToNetworkCredential());
            
            // A native file is used where it lies, and CleanPath stays false, so cleanup never
            // deletes the source package.
            if (file.Native)
            {
                // Use directly.
                ctx.State.Path = file.FullName;
            }
            else
            {
                if (!file.Exists)
                {
                    throw new AgentException($"File '{file.FullName}' is not a file or does not exist.");
                }

                // Copy to cache.
                try
                {
                    // The copy gives msiexec a local file. CleanPath marks it for deletion in the
                    // cleanup handler.
                    var temp = VfsFile.Open(Shared.Agent.Instance.GetTempFile());
                    file.CopyTo(temp);
                    ctx.State.Path = temp.FullName;
                    ctx.State.CleanPath = true;
                }
                catch(Exception ex)
                {
                    throw new AgentException($"Failed to copy file '{file.FullName}' to cache location.",ex);
                }
            }

            foreach (var transform in transforms) 
            {
                // Find the file and potentially make it local.
                var transformFile = VfsFile.Open(transform, credential?.ToNetworkCredential());

                // Transforms follow the same rule as the package: native files are used in place,
                // and others are copied to temp files.
                if (transformFile.Native)
                    ctx.State.Transforms.Add(transformFile.FullName);
                else
                {
                    if (!transformFile.Exists)
                        throw new AgentException($"Transform '{transformFile.FullName}' is not a file or does not exist.");

                    try
                    {
                        var temp = VfsFile.Open(Shared.Agent.Instance.GetTempFile());
                        transformFile.CopyTo(temp);
                        ctx.State.Transforms.Add(temp.FullName);
                        // One flag covers the whole transform list; it is set once any transform
                        // has been copied.
                        ctx.State.CleanTransform = true;
                    }
                    catch (Exception ex)
                    {
                        throw new AgentException($"Failed to copy transform '{transformFile.FullName}' to cache location.", ex);
                    }
                }
            }

            //When running in the user session, temporarily apply permissive Windows Installer policies
            //so the MSI does not fail with a permission error (1730) in the restricted user context.
            //Policies are restored in the cleanup handler.
            if (ctx.Action.Context == ActionContext.User)
            {
                // The returned values are kept in State so the cleanup handler can put them back.
                // In device context they stay null, and nothing is restored.
                ctx.State.OriginalPolicies = MsiElevation.ApplyInstallPolicies(ctx.Environment.UserSession?.UserID);
            }
        });
        
        // This handler reads State.Path and State.Transforms, which the first handler filled, so
        // it depends on that handler running first.
        yield return new ActionContextHandler(context.Action.Context, static ctx =>
        {
            // Wait for a running Windows Installer operation to finish.
            if (!WinAppMutexWait.WaitForMutexRelease(TimeSpan.FromMinutes(2)))
            {
                // A timeout only logs a warning; the installation is still started.
                LogManager.Write(LogLevel.Warning, "Windows Installer service (MSI) did not become available within the timeout. The installation attempt may fail.");
            }

            // Resolve credential.
            Credential? credential = null;

            // The credential is resolved again because only State carries values between handlers,
            // and State does not hold it.
            if (ctx.Action.Attributes.TryGetValue(nameof(Data.ReturnCodeVariable), out var returnVariableAttr) && returnVariableAttr.Link != null)
            {
                credential = Shared.Agent.Instance.GetCredential(ctx.Environment, returnVariableAttr.Link.ID);
            }

            // Resolve command line arguments.
            var command = $"/qn /norestart /i \"{ctx.State.Path}\"" + (ctx.State.Transforms.Count > 0 ? $" TRANSFORMS=\"" + string.Join(";",ctx.State.Transforms)+ $"\"" : string.Empty);

            // Start the installation process.
            var processInfo = new ProcessStartInfo("msiexec",command + " " + ctx.Variables.Parse(ctx, ctx.Data.Arguments, true));
            
            // Apply credential.
            processInfo.UseShellExecute = false;
            
            // ProcessStartInfo requires UseShellExecute to be false when UserName is set, which is
            // why it is cleared above for every run.
            if (credential != null && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var nc = credential.ToNetworkCredential();

                processInfo.LoadUserProfile = false;
                processInfo.UserName = nc.UserName;
                processInfo.Password = nc.SecurePassword;
                processInfo.Domain = nc.Domain;
            }

            // For Path C:\t\a.msi, transforms x.mst and y.mst, and Arguments ALLUSERS=1, the
            // command is msiexec /qn /norestart /i "C:\t\a.msi" TRANSFORMS="x.mst;y.mst"
            // ALLUSERS=1. With empty Arguments it ends in one trailing space.
            using var monitor = ProcessMonitor.Execute(processInfo, false) ?? throw new AgentException("Failed to monitor installation process.");

            try
            {
                monitor.WaitForExit(-1);
            }
            catch
            {
                // We don't care if the process already exited.
            }

            // The exit code is read even when the wait threw.
            var code = monitor.ExitCode;

            // Store variable if requested.
            if (!string.IsNullOrEmpty(ctx.Data.ReturnCodeVariable?.Name))
            {
                // The code is stored before the result check, so the variable also receives codes
                // that fail the action.
                ctx.Variables.Set(ctx, ctx.Data.ReturnCodeVariable, code.ToString());
            }

            // Check result.
            switch (code)
            {
                case 0: // Installed.
                case 1641: // Restarted (force)
                case 3010: // Restarted
                    // Accepted.
                    break;

                // Every other code, after being stored, fails the action with that number in the
                // message.
                default:
                    throw new AgentException($"Installation failed with code {code}");
            }
        });

        // Restore and cleanup.
        yield return new ActionContextHandler(ActionContext.Device, static ctx =>
        {
            // Restore the original Windows Installer policies applied for the user session run.
            if (ctx.Action.Context == ActionContext.User && ctx.State.OriginalPolicies != null)
            {
                // Policies are restored only when the first handler saved them, and against the
                // same user session ID.
                MsiElevation.RestoreInstallPolicies(ctx.State.OriginalPolicies, ctx.Environment.UserSession?.UserID);
            }

            // Only a temp copy is deleted, because CleanPath is set only after a successful copy.
            if (ctx.State.CleanPath)
            {
                var file = VfsFile.Open(ctx.State.Path);
                file.Delete();
            }

            if(ctx.State.CleanTransform)
            {
                foreach (var transform in ctx.State.Transforms) 
                {
                    var file = VfsFile.Open(transform);
                    file.Delete();    
                }
            }
        });
    }

    /// <summary>
    /// The first handler fills this per-run state, the second reads it, and the cleanup handler
    /// reads it last.
    /// </summary>
    public sealed class State : Shared.ContextState
    {
        /// <summary>
        /// Holds the values that ApplyInstallPolicies returned; they are passed back unchanged to
        /// RestoreInstallPolicies.
        /// </summary>
        public object[]? OriginalPolicies { get; set; }
        /// <summary>
        /// The local path given to msiexec: either the native file or its temp copy.
        /// </summary>
        public string Path { get; set; } = null!;
        public List<string> Transforms { get; set; } = new List<string>();

        public bool CleanPath { get; set; } = false;
        public bool CleanTransform { get; set; } = false;
    }

    /// <summary>
    /// Input settings; Path, Transform, AdditionalTransforms and Arguments are parsed for variables
    /// before use.
    /// </summary>
    public sealed class Data : Shared.ContextData
    {
        public string Path { get; set; } = null!;
        public string? Transform { get; set; }
        public string[]? AdditionalTransforms { get; set; }
        public string Arguments { get; set; } = string.Empty;
        /// <summary>
        /// Named output that receives the exit code; a null value or an empty name skips storing
        /// it.
        /// </summary>
        public VariableOutput? ReturnCodeVariable { get; init; }
    }
}
