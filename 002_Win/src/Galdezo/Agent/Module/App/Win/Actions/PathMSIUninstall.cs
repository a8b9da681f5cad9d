/*
 * Uninstalls a Windows Installer product by running msiexec /x in three ordered stages that share
 * a State object. The first device-context stage turns the configured path into an msiexec target,
 * staging non-native files into a local temp copy and, for user-context actions, applying install
 * policies while keeping the originals. The second stage runs in the action's own context,
 * launches msiexec, records its exit code and fails on codes outside the accepted set. The last
 * device-context stage restores the saved policies and deletes any temp copy, so it relies on the
 * values the first stage stored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Galdezo.Agent.Shared;
using Galdezo.Agent.Shared.Win;
using Galdezo.Logger;
using Galdezo.Vfs;
using Attribute = Galdezo.Agent.Shared.Attribute;

namespace Galdezo.Agent.Module.App.Win.Actions;

#pragma warning disable CA1416

[SupportedOSPlatform("windows")]
public sealed class PathMSIUninstall : ActionHandler<PathMSIUninstall.Data, PathMSIUninstall.State>
{
    /// <summary>
    /// Carries values from the preparation stage to the later stages, which read them instead of
    /// resolving the path again.
    /// </summary>
    public sealed class State : ContextState
    {
        /// <summary>
        /// Holds whatever ApplyInstallPolicies returned; restoration only runs when this is
        /// non-null.
        /// </summary>
        public object[]? OriginalPolicies { get; set; }
        /// <summary>
        /// Either a braced product code or a local file path, inserted into the msiexec /x
        /// argument.
        /// </summary>
        public string? Value { get; set; }
        /// <summary>
        /// True only when Value points to a temp copy this action created, so only that file is
        /// deleted afterwards.
        /// </summary>
        public bool CleanPath { get; set; }
    }

    public sealed class Data : ContextData
    {
        public string Path { get; set; } = default!;
        public string Arguments { get; set; } = string.Empty;
        /// <summary>
        /// Receives the exit code as a string when it has a non-empty name, even if the code later
        /// causes a failure.
        /// </summary>
        public VariableOutput? ReturnCodeVariable { get; init; }
    }

    public override string ConcurrencyScope => "";

    public override ActionConcurrencyMode ConcurrencyMode => ActionConcurrencyMode.PerDevice;

    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        yield return new ActionContextHandler(ActionContext.Device, context =>
        {
            string parsedPath = context.Variables.Parse(context, context.Data.Path);
            // Guid.TryParse accepts both bare and braced forms, so
            // "12345678-1234-1234-1234-1234567890ab" and its braced form both become
            // "{12345678-1234-1234-1234-1234567890ab}".
            if (Guid.TryParse(parsedPath, out Guid productCode))
            {
                context.State.Value = $"{{{productCode}}}";
            }
            else
            {
                Credential? credential = null;
                if (context.Action.Attributes.TryGetValue("Credential", out Attribute? credentialAttribute) &&
                    credentialAttribute.Link != null)
                {
                    credential = Galdezo.Agent.Shared.Agent.Instance.GetCredential(
                        context.Environment, credentialAttribute.Link.ID);
                }

                VfsFile vfsEntry = VfsFile.Open(parsedPath, credential?.ToNetworkCredential());
                // A native file is passed to msiexec by its full name; any other location must
                // first be copied to a local temp file.
                if (vfsEntry.Native)
                {
                    context.State.Value = vfsEntry.FullName;
                }
                else
                {
                    // Checked before copying so a missing file fails with its own message rather
                    // than as a preparation error.
                    if (!vfsEntry.Exists)
                    {
                        throw new AgentException("The file located under '" + vfsEntry.FullName + "' could not be found.");
                    }
                    try
                    {
                        VfsFile tempFile = VfsFile.Open(Galdezo.Agent.Shared.Agent.Instance.GetTempFile());
                        vfsEntry.CopyTo(tempFile, CopyPolicy.Always);
                        context.State.Value = tempFile.FullName;
                        context.State.CleanPath = true;
                    }
                    catch (Exception exception)
                    {
                        throw new AgentException("The file under '" + vfsEntry.FullName + "' could not be prepared for installation.", exception);
                    }
                }
            }

            // Apply admin install policies for user-context actions.
            if (context.Action.Context == ActionContext.User)
            {
                context.State.OriginalPolicies = MsiElevation.ApplyInstallPolicies(
                    context.Environment.UserSession?.UserID);
            }
        });

        // Runs in the action's configured context, so a user-context action launches msiexec in
        // the user session.
        yield return new ActionContextHandler(context.Action.Context, context =>
        {
            // A timeout only logs a warning; the uninstall proceeds anyway.
            if (!WinAppMutexWait.WaitForMutexRelease(TimeSpan.FromMinutes(2)))
            {
                LogManager.Write(LogLevel.Warning, "User-context MSI install gate timed out.");
            }

            Credential? credential = null;
            if (context.Action.Attributes.TryGetValue("Credential", out Attribute? credentialAttribute) &&
                credentialAttribute.Link != null)
            {
                credential = Galdezo.Agent.Shared.Agent.Instance.GetCredential(
                    context.Environment, credentialAttribute.Link.ID);
            }

            // The target is quoted to survive spaces in a path, and the parsed Arguments are
            // appended after it; empty Arguments leave only a trailing space.
            ProcessStartInfo processStartInfo = new(
                "msiexec.exe",
                "/x \"" + context.State.Value + "\" " + context.Variables.Parse(context, context.Data.Arguments))
            {
                UseShellExecute = false,
            };
            // With a linked credential, msiexec starts under that account without loading its user
            // profile.
            if (credential != null && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                System.Net.NetworkCredential networkCredential = credential.ToNetworkCredential();
                processStartInfo.LoadUserProfile = false;
                processStartInfo.UserName = networkCredential.UserName;
                processStartInfo.Password = networkCredential.SecurePassword;
                processStartInfo.Domain = networkCredential.Domain;
            }

            using ProcessMonitor? processMonitor = ProcessMonitor.Execute(processStartInfo, false);
            if (processMonitor == null)
            {
                throw new AgentException("The process could not be executed.");
            }

            try
            {
                processMonitor.WaitForExit(-1);
            }
            catch
            {
            }

            int exitCode = processMonitor.ExitCode;
            if (!string.IsNullOrEmpty(context.Data.ReturnCodeVariable?.Name))
            {
                context.Variables.Set(context, context.Data.ReturnCodeVariable, exitCode.ToString());
            }

            // 0 is success, and Windows Installer uses 1641 and 3010 for success where a restart
            // was started or is required; any other code fails the action.
            switch (exitCode)
            {
                case 0:
                case 1641:
                case 3010:
                    break;
                default:
                    throw new AgentException($"The process exited with the code {exitCode}");
            }
        });

        yield return new ActionContextHandler(ActionContext.Device, context =>
        {
            // Restore MSI install policies that were applied earlier
            if (context.Action.Context == ActionContext.User && context.State.OriginalPolicies != null)
            {
                MsiElevation.RestoreInstallPolicies(
                    context.State.OriginalPolicies, context.Environment.UserSession?.UserID);
            }

            // Deletes only the temp copy made in the first stage, never the source file or a
            // native path.
            if (context.State.CleanPath)
            {
                VfsFile.Open(context.State.Value!).Delete();
            }
        });
    }
}

#pragma warning restore CA1416
