/*
 * Applies a Windows Installer patch through msiexec as three steps sharing one State. A
 * device-context step resolves the patch file, copying any non-native file to a temp file. For
 * elevated-user actions, that step also applies install policies and saves the previous values.
 * The middle step runs in the action's own context: it waits for the installer mutex, runs msiexec
 * /p with the parsed arguments (optionally under the package credential) and checks the exit code.
 * A final device step restores the saved policies and deletes the temp copy.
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

namespace Galdezo.Agent.Module.App.Win.Actions;

[SupportedOSPlatform("windows")]
public sealed class PathMSPInstall : ActionHandler<PathMSPInstall.Data, PathMSPInstall.State>
{
    public override string ConcurrencyScope => "";
    public override ActionConcurrencyMode ConcurrencyMode => ActionConcurrencyMode.PerDevice;

    public sealed class State : ContextState
    {
        /// <summary>
        /// Values returned by ApplyInstallPolicies, handed back unchanged to
        /// RestoreInstallPolicies; stays null when no policies were applied.
        /// </summary>
        public object[] OriginalPolicies { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// Set only when Path points at a temp copy made by ParsePath, so the cleanup step deletes
        /// that copy and never the caller's file.
        /// </summary>
        public bool CleanPath { get; set; }
    }

    public sealed class Data : ContextData
    {
        public string Path { get; set; }
        /// <summary>
        /// Defaults to empty, so the command line carries only the /p switch when no arguments are
        /// given.
        /// </summary>
        public string Arguments { get; set; } = string.Empty;
        public VariableOutput ReturnCodeVariable { get; init; }
    }

    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        yield return new ActionContextHandler(ActionContext.Device, c =>
        {
            ParsePath(c.Data.Path, c);
            // Policies are changed only for elevated-user actions, in device context, before the
            // install step runs.
            if (c.Action.Context == ActionContext.ElevatedUser)
                c.State.OriginalPolicies =
                    MsiElevation.ApplyInstallPolicies(c.Environment.UserSession?.UserID);
        });
        // Runs in the context the action declares, which may differ from the device context of the
        // steps around it.
        yield return new ActionContextHandler(context.Action.Context, ExecuteInstall);
        yield return new ActionContextHandler(ActionContext.Device, c =>
        {
            // Restores only when policies were actually saved by the first step.
            if (c.Action.Context == ActionContext.ElevatedUser && c.State.OriginalPolicies != null)
                MsiElevation.RestoreInstallPolicies(c.State.OriginalPolicies, c.Environment.UserSession?.UserID);
            if (c.State.CleanPath)
                VfsFile.Open(c.State.Path).Delete();
        });
    }

    /// <summary>
    /// Native paths are used in place. Other paths must exist and are copied to a temp file marked
    /// for cleanup. A failed copy is rethrown as AgentException, with the original exception kept
    /// as the inner one.
    /// </summary>
    private static void ParsePath(string path, ActionExecuteContext context)
    {
        // get the credential
        Credential credential = null;
        if (context.Action.Attributes.TryGetValue("PKG_CREDENTIAL", out var pkgCredential) && pkgCredential.Link != null)
            credential = Shared.Agent.Instance.GetCredential(context.Environment, pkgCredential.Link.ID);

        // parse the vaiables
        var file = VfsFile.Open(context.Variables.Parse(context, path), credential?.ToNetworkCredential());
        if (file.Native)
        {
            context.State.Path = file.FullName;
        }
        else
        {
            // check if this exists
            if (!file.Exists)
                throw new AgentException($"Cannot find the file at path '{file.FullName}'");

            // download it
            try
            {
                var tempfile = VfsFile.Open(Shared.Agent.Instance.GetTempFile());
                file.CopyTo(tempfile);
                context.State.Path = tempfile.FullName;
                context.State.CleanPath = true;
            }
            catch (Exception e)
            {
                throw new AgentException($"Failed to copy deployment file from '{file.FullName}'", e);
            }
        }
    }

    private void ExecuteInstall(ActionExecuteContext context)
    {
        // Waits up to two minutes for another installer to release the mutex; on timeout it only
        // logs a warning and still starts msiexec.
        if (!WinAppMutexWait.WaitForMutexRelease(TimeSpan.FromMinutes(2)))
            LogManager.Write(LogLevel.Warning, "Timed out waiting for the installer mutex to be released");

        // get the credential
        Credential credential = null;
        if (context.Action.Attributes.TryGetValue("PKG_CREDENTIAL", out var pkgCredential) && pkgCredential.Link != null)
            credential = Shared.Agent.Instance.GetCredential(context.Environment, pkgCredential.Link.ID);

        // run the setup command
        var startInfo = new ProcessStartInfo("msiexec.exe",
            "/p \"" + context.State.Path + "\" " + context.Variables.Parse(context, context.Data.Arguments))
        {
            UseShellExecute = false
        };

        // check if we need to use credentials to launch it
        if (credential is not null && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // get the network credentail
            var network = credential.ToNetworkCredential();

            // update the startinfo
            startInfo.LoadUserProfile = false;
            startInfo.UserName = network.UserName;
            startInfo.Password = network.SecurePassword;
            startInfo.Domain = network.Domain;
        }

        using var process = ProcessMonitor.Execute(startInfo);
        // A null process means msiexec could not be started, which fails the action.
        if (process == null)
        {
            throw new AgentException("An error occured while starting the msi installation process");
        }

        // wait for exit
        try
        {
            process.WaitForExit();
        }
        catch
        {
        }

        // store the exit code
        var exitCode = process.ExitCode;
        // The exit code is stored before the success check, so failing codes are also written to
        // the variable.
        if (!string.IsNullOrEmpty(context.Data.ReturnCodeVariable?.Name))
            context.Variables.Set(context, context.Data.ReturnCodeVariable, exitCode.ToString());

        // Exit codes 0, 1641 and 3010 all count as success; any other code fails the action.
        if (exitCode != 0 && exitCode != 1641 && exitCode != 3010)
            throw new AgentException($"Failed msi installation, exit code: {exitCode}");
    }
}
