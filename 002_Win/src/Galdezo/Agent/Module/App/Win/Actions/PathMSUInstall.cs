/*
 * Installs a Windows update package by running wusa.exe on a file that may be local or reachable
 * only through the virtual file system. Create yields three steps that run in order and share one
 * State object. The first step runs in the user context: it resolves the file to a local path,
 * copying it to a temp file if needed, and applies install policies for elevated actions. The
 * second step runs wusa in the action's own context and checks its exit code. The third step
 * restores those policies and deletes any temporary copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Galdezo.Agent.Shared;
using Galdezo.Agent.Shared.Win;
using Galdezo.Logger;
using Galdezo.Vfs;
using Attribute = Galdezo.Agent.Shared.Attribute;

namespace Galdezo.Agent.Module.App.Win.Actions
{
    /// <summary>
    /// Handles installation of MSU packages
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class PathMSUInstall : ActionHandler<PathMSUInstall.Data, PathMSUInstall.State>
    {
        #region Script Action Arguments

        public override String ConcurrencyScope { get { return @"package://{azure-181b5a06}"; } }

        public override ActionConcurrencyMode ConcurrencyMode { get { return ActionConcurrencyMode.Always; } }

        /// <summary>
        /// Inputs from the script. Path and Arguments are expanded through the action's variables
        /// before use. When ReturnCodeVariable has a name, it receives the installer's exit code.
        /// </summary>
        public sealed class Data : ContextData
        {
            public String Path { get; set; }

            public String Arguments { get; set; } = String.Empty;

            public VariableOutput ReturnCodeVariable { get; init; }
        }
        
        #endregion
        #region Script State Arguments

        /// <summary>
        /// Carries results from the preparation step to the later steps. Path is the local file
        /// passed to wusa, and CleanPath marks it as a temporary copy to delete. OriginalPolicies
        /// holds the values that CleanupInstall puts back after an elevated install.
        /// </summary>
        public sealed class State : ContextState
        {
            public Object[] OriginalPolicies { get; set; }
            public String Path { get; set; }
            public Boolean CleanPath { get; set; }
        }

        #endregion
        public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
        {
            yield return new ActionContextHandler(ActionContext.User, PrepareInstallerFile);

            yield return new ActionContextHandler(context.Action.Context, RunInstaller);

            yield return new ActionContextHandler(ActionContext.User, CleanupInstall);
        }

        private void PrepareInstallerFile(ActionExecuteContext context)
        {
            Credential credential = null;
            // The credential for reading the file comes from the generic.credentials.name
            // attribute. The credential used to run the installer is looked up separately, under a
            // different attribute, in RunInstaller.
            if(context.Action.Attributes.TryGetValue(@"generic.credentials.name", out Attribute value) && value.Link != null)
            {
                credential = Shared.Agent.Instance.GetCredential(context.Environment, value.Link.ID);
            }

            VfsFile file = VfsFile.Open(context.Variables.Parse(context, context.Data.Path, true), credential?.ToNetworkCredential());
            // A native file is already reachable by path, so it is used in place and never
            // deleted. Any other file must exist remotely; it is copied to an agent temp file that
            // CleanupInstall removes, and a failed copy is rethrown with the remote name.
            if(file.Native)
            {
                context.State.Path = file.FullName;
            }
            else
            {
                if(!file.Exists)
                {
                    throw new AgentException($@"Cannot find remote file {file.FullName}");
                }
                try
                {
                    VfsFile temp = VfsFile.Open(Shared.Agent.Instance.GetTempFile(), null);
                    file.CopyTo(temp);
                    context.State.Path = temp.FullName;
                    context.State.CleanPath = true;
                }
                catch(Exception ex)
                {
                    throw new AgentException($@"Unabled to copy remote file {file.FullName} to temp folder.", ex);
                }
            }
            
            // Policies are applied here, before the install step and only for elevated actions.
            // The returned originals are kept in State so the cleanup step can restore them.
            if(context.Action.Context == ActionContext.ElevatedUser)
            {
                context.State.OriginalPolicies = MsiElevation.ApplyInstallPolicies(context.Environment.UserSession?.UserID);
            }

        }

        private void RunInstaller(ActionExecuteContext context)
        {
            // A timeout only logs a warning. The install goes ahead even if another update
            // installation is still holding the mutex.
            if(!WinAppMutexWait.WaitForMutexRelease(TimeSpan.FromMinutes(2)))
            {
                LogManager.Write(LogLevel.Warning, @"Timed out waiting for another update installation to finish");
            }
            
            Credential credential = null;
            if (context.Action.Attributes.TryGetValue(@"win.wua.credential.name", out Attribute value) && value.Link != null)
            {
                credential = Shared.Agent.Instance.GetCredential(context.Environment, value.Link.ID);
            }
            // The package path is quoted so spaces in it survive, followed by the expanded extra
            // arguments, for example "C:\tmp\a.msu" /quiet.
            ProcessStartInfo processStart = new ProcessStartInfo(@"wusa.exe", $@"""{context.State.Path}"" {context.Variables.Parse(context, context.Data.Arguments, true)}")
            {
                UseShellExecute = false
            };
            // When a credential is configured, wusa is started under that account without loading
            // the account's profile.
            if(credential != null && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                NetworkCredential netCredential = credential.ToNetworkCredential();
                processStart.LoadUserProfile = false;
                processStart.UserName = netCredential.UserName;
                processStart.Password = netCredential.SecurePassword;
                processStart.Domain = netCredential.Domain;
            }
            
            using(ProcessMonitor process = ProcessMonitor.Execute(processStart, false))
            {
                if(process == null)
                {
                    throw new AgentException(@"Failed to start installation process");
                }
                try
                {
                    process.WaitForExit();
                }
                catch {}

                // The exit code is written to the return variable before it is checked, so a
                // failing code is still recorded for the script.
                Int32 exitCode = process.ExitCode;
                if(!String.IsNullOrEmpty(context.Data.ReturnCodeVariable?.Name))
                {
                    context.Variables.Set(context, context.Data.ReturnCodeVariable, exitCode.ToString());
                }
                // The values 0, 1641 and 3010 count as success. Any other value, for example 5,
                // fails the action with the code in the message.
                switch(exitCode)
                {
                    case 0:
                    case 1641:
                    case 3010:
                        break;
                    default:
                        throw new AgentException($@"Installation failed. Exit Code: {exitCode}");
                }
            }
        }

        private void CleanupInstall(ActionExecuteContext context)
        {

            // Cleanup
            if(context.Action.Context == ActionContext.ElevatedUser && context.State.OriginalPolicies != null)
            {
                MsiElevation.RestoreInstallPolicies(context.State.OriginalPolicies, context.Environment.UserSession?.UserID);
            }
            // Only temporary copies are deleted; a native file named by the script is left alone.
            if(context.State.CleanPath)
            {
                VfsFile temp = VfsFile.Open(context.State.Path, null);
                temp.Delete();
            }
        }

    }
}
