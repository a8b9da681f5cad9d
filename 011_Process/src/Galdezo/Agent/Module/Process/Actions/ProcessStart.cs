/*
 * Runs a configured program in three steps that share one State. A device-context step resolves
 * the program path and an optional credential. For elevated Windows runs it also snapshots
 * registry policies. A step in the action's own context starts the process and may wait for it,
 * storing output and exit code in variables. A final device-context step restores the snapshot and
 * deletes any temp copy. Files that are not native are copied to a temp file before the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Galdezo.Agent.Shared;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.Vfs;
using CmdLine = Galdezo.Common.CmdLine;

namespace Galdezo.Agent.Module.Process.Actions;

public sealed class ProcessStart : ActionHandler<ProcessStart.Data, ProcessStart.State>
{
    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        // RunProcess reads the Path and Credential set by PrepareTarget, and Cleanup needs Clean
        // and OriginalPolicies, so the two device steps must come before and after the run step.
        yield return new ActionContextHandler(ActionContext.Device, PrepareTarget);
        yield return new ActionContextHandler(context.Action.Context, RunProcess);
        yield return new ActionContextHandler(ActionContext.Device, Cleanup);
    }

    private static void PrepareTarget(ActionExecuteContext context)
    {
        // Without this attribute or its link, Credential stays null, and the file is opened and
        // the process started without one.
        if (context.Action.Attributes.TryGetValue(StringDecryptor.DecryptString("", 59114), out var attribute) && attribute.Link != null)
        {
            context.State.Credential = Galdezo.Agent.Shared.Agent.Instance.GetCredential(context.Environment, attribute.Link.ID);
        }
        try
        {
            VfsFile file = VfsFile.Open(context.Variables.Parse(context.Environment, context.Data.Path, true, null), context.State.Credential?.ToNetworkCredential());
            // Native files run in place. Other files are copied to a temp file, and Clean makes
            // Cleanup delete that copy.
            if (file.Native)
            {
                context.State.Path = file.FullName;
            }
            else
            {
                VfsFile tempFile = VfsFile.Open(Galdezo.Agent.Shared.Agent.Instance.GetTempFile(null), null);
                file.CopyTo(tempFile, CopyPolicy.Always);
                context.State.Path = tempFile.FullName;
                context.State.Clean = true;
            }
            // UserSession may be null, and then the snapshot gets a null user ID.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && context.Action.Context == ActionContext.ElevatedUser)
            {
                context.State.OriginalPolicies = RegistryPolicyBackup.CaptureRegistryState(context.Environment.UserSession?.UserID);
            }
        }
        catch
        {
            // On any failure above, the start is still tried with the expanded path as configured.
            context.State.Path = context.Variables.Parse(context.Environment, context.Data.Path, true, null);
        }
    }

    private static void RunProcess(ActionExecuteContext context)
    {
        // Example: Wait true, Display Hidden and only OutputVariable named gives redirect true.
        // Wait false never redirects.
        bool redirect = context.Data.Wait && context.Data.Display == ProcessDisplay.Hidden && (!string.IsNullOrEmpty(context.Data.ErrorVariable?.Name) || !string.IsNullOrEmpty(context.Data.OutputVariable?.Name));
        // Redirection needs UseShellExecute false, so shell execution is used only for a native
        // file without redirection.
        ProcessStartInfo startInfo = new ProcessStartInfo(context.State.Path!)
        {
            UseShellExecute = !context.State.Clean && !redirect,
            WindowStyle = (ProcessWindowStyle)context.Data.Display,
            RedirectStandardInput = redirect,
            RedirectStandardOutput = redirect,
            RedirectStandardError = redirect,
            CreateNoWindow = redirect
        };
        LogManager.Write(LogLevel.Debug, StringDecryptor.DecryptString("", 58378) + context.State.Path);
        if (!string.IsNullOrEmpty(context.Data.Parameters))
        {
            // Arguments are expanded again with the flag false for the log line, so the logged
            // text can differ from what the process gets.
            startInfo.Arguments = context.Variables.Parse(context.Environment, context.Data.Parameters, true, null);
            LogManager.Write(LogLevel.Debug, StringDecryptor.DecryptString("", 60638) + context.Variables.Parse(context.Environment, context.Data.Parameters, false, null));
        }
        if (!string.IsNullOrEmpty(context.Data.Directory))
        {
            startInfo.WorkingDirectory = context.Variables.Parse(context.Environment, context.Data.Directory, true, null);
            LogManager.Write(LogLevel.Debug, StringDecryptor.DecryptString("", 61644) + startInfo.WorkingDirectory);
        }
        NetworkCredential? credential = context.State.Credential?.ToNetworkCredential();
        // On macOS the credential is used only to check that the file exists and is never put on
        // the start info.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && credential != null)
        {
            startInfo.LoadUserProfile = false;
            startInfo.UserName = credential.UserName;
            startInfo.Password = credential.SecurePassword;
            startInfo.Domain = credential.Domain;
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // A macOS app is started through a different executable. Its argument string starts
            // with the escaped app path and the flags for NewInstance, Background, Wait and hidden
            // style, with the original arguments last.
            if (MacApp.FindApp(startInfo.FileName, null) != null)
            {
                startInfo.Arguments = StringDecryptor.DecryptString("", 58525) + CmdLine.EscapeString(startInfo.FileName) + StringDecryptor.DecryptString("", 59857)
                    + (context.Data.NewInstance ? StringDecryptor.DecryptString("", 61279) : "")
                    + (context.Data.Background ? StringDecryptor.DecryptString("", 59519) : "")
                    + (context.Data.Wait ? StringDecryptor.DecryptString("", 61540) : "")
                    + (startInfo.WindowStyle == ProcessWindowStyle.Hidden ? StringDecryptor.DecryptString("", 61967) : "")
                    + (!string.IsNullOrWhiteSpace(startInfo.Arguments) ? StringDecryptor.DecryptString("", 58983) + startInfo.Arguments : "");
                startInfo.FileName = StringDecryptor.DecryptString("", 59007);
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardError = true;
                startInfo.RedirectStandardOutput = true;
            }
            else if (!VfsFile.Open(startInfo.FileName, credential).Exists)
            {
                throw new AgentException(StringDecryptor.DecryptString("", 62006) + startInfo.FileName + StringDecryptor.DecryptString("", 57781));
            }
        }
        using ProcessMonitor? monitor = ProcessMonitor.Execute(startInfo, true);
        if (monitor == null)
        {
            return;
        }
        // Temp copies and elevated runs also block here until exit, so Cleanup's delete and
        // registry restore happen after the process ends.
        if (context.State.Clean || context.Data.Wait || context.Action.Context == ActionContext.ElevatedUser)
        {
            if (redirect)
            {
                string error = "";
                // Standard error is read on a task while standard output is read here, so a full
                // buffer on one stream cannot stall the child.
                Task errorTask = startInfo.RedirectStandardError ? Task.Run(() => error = monitor.StandardError.ReadToEnd()) : Task.CompletedTask;
                string output = startInfo.RedirectStandardOutput ? monitor.StandardOutput.ReadToEnd() : "";
                errorTask.Wait();
                if (!string.IsNullOrEmpty(context.Data.ErrorVariable?.Name))
                {
                    context.Variables.Set(context, context.Data.ErrorVariable, error);
                }
                if (!string.IsNullOrEmpty(context.Data.OutputVariable?.Name))
                {
                    context.Variables.Set(context, context.Data.OutputVariable, output);
                }
            }
            // Errors from the wait are ignored, and ExitCode is still read.
            try
            {
                monitor.WaitForExit(-1);
            }
            catch
            {
            }
            int exitCode = monitor.ExitCode;
            if (!string.IsNullOrEmpty(context.Data.ReturnCodeVariable?.Name))
            {
                context.Variables.Set(context, context.Data.ReturnCodeVariable, exitCode.ToString());
            }
            // A null list accepts any code. With the list [0], exit code 1 throws after the return
            // code variable is set.
            if (context.Data.SuccessReturnCodes != null && !context.Data.SuccessReturnCodes.Contains(exitCode))
            {
                throw new SystemException(StringDecryptor.DecryptString("", 60751) + exitCode);
            }
        }
    }

    private static void Cleanup(ActionExecuteContext context)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && context.Action.Context == ActionContext.ElevatedUser && context.State.OriginalPolicies != null)
        {
            RegistryPolicyBackup.RestoreRegistryState(context.State.OriginalPolicies, context.Environment.UserSession?.UserID);
        }
        if (context.State.Clean)
        {
            VfsFile.Open(context.State.Path, null).Delete();
        }
    }

    public sealed class State : ContextState
    {
        public object[]? OriginalPolicies { get; set; }
        public string? Path { get; set; }
        public Credential? Credential { get; set; }
        public bool Clean { get; set; }
    }

    public sealed class Data : ContextData
    {
        [JsonProperty(Name = "name")]
        public string Path { get; init; } = null!;
        public string? Parameters { get; init; }
        public string? Directory { get; init; }
        public ProcessDisplay Display { get; init; }
        public bool Background { get; init; }
        /// <summary>
        /// NewInstance and Background only change the macOS app launch arguments.
        /// </summary>
        public bool NewInstance { get; init; } = true;
        public bool Wait { get; init; }
        /// <summary>
        /// Checked only when the run blocks until exit.
        /// </summary>
        public int[]? SuccessReturnCodes { get; init; }
        public VariableOutput? ErrorVariable { get; init; }
        public VariableOutput? OutputVariable { get; init; }
        public VariableOutput? ReturnCodeVariable { get; init; }
    }
}
