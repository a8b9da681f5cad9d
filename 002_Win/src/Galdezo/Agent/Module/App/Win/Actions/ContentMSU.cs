/*
 * Installs a Microsoft Update Standalone package by running wusa.exe on content taken from the
 * action's "source" attribute. Create yields three handlers in execution order. The first and last
 * run in the device context and, only for elevated-user actions, apply and later restore installer
 * policies for the session user. The middle handler runs in the action's own context and does the
 * install. The applied policies pass from the first handler to the last through
 * State.OriginalPolicies.
 */
using System.Runtime.Versioning;
using System.Diagnostics;
using Galdezo.Agent.Shared;
using Galdezo.Agent.Shared.Win;
using Galdezo.Logger;
using Galdezo.Vfs;

namespace Galdezo.Agent.Module.App.Win.Actions;

/// <summary>
/// Action for installing Microsoft Update Standalone packages (.msu).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ContentMSU : ActionHandler<ContentMSU.Data,ContentMSU.State> {

    /// <summary>
    /// Per-run state shared between handlers; OriginalPolicies is filled by the first handler and
    /// read by the last, and stays null when no policies were applied.
    /// </summary>
    public sealed class State:ContextState {
        public object? [] OriginalPolicies { get; set; }
    }

    /// <summary>
    /// Arguments may contain variable references, which are resolved before being appended to the
    /// wusa command line.
    /// </summary>
    public sealed class Data:ContextData {
        private string m_arguments = string.Empty;
        private readonly VariableOutput m_returnCodeVariable;

        public string Arguments {
            get { return m_arguments; }
            set { m_arguments = value; }
        }

        /// <summary>Variable to store the return code of the action</summary>
        public VariableOutput ReturnCodeVariable { get { return m_returnCodeVariable; } init { m_returnCodeVariable=value; } }
    }

    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context) {
        // Handlers must be ordered by execution order first and then registration context 
        yield return new ActionContextHandler(ActionContext.Device, // Apply install policies for package installation
        static (context) => {
            // Policies are changed only for elevated-user actions; for other contexts
            // OriginalPolicies stays null, so the restore handler does nothing.
            if(context.Action.Context==ActionContext.ElevatedUser) {
                context.State.OriginalPolicies=MsiElevation.ApplyInstallPolicies(context.Environment.UserSession?.UserID);
            }
        });

        yield return new ActionContextHandler(context.Action.Context, // Install the MSU package
        static (ActionExecuteContext context) => {
            // Polls every 10 seconds for up to two minutes; on timeout it only logs a warning and
            // the install still goes ahead.
            if(!WinAppMutexWait.WaitForMutexRelease(TimeSpan.FromMinutes(2))) {
                LogManager.Write(LogLevel.Warning,"Timeout waiting for DISM/WUSA to be available");
            }

            Uri? uri = null;
            Galdezo.Agent.Shared.Attribute? attribute;
            // Only a "source" attribute whose Link is a ContentRef yields content; anything else
            // leaves uri null and the throw below fails the action.
            if(context.Action.Attributes.TryGetValue("source",out attribute)) {
                ContentRef? contentRef = attribute?.Link as ContentRef;

                if(contentRef!=null) {
                    uri=Galdezo.Agent.Shared.Agent.Instance.GetContent(context,contentRef,false);
                }
            }

            if(uri==null) {
                throw new SystemException("No content used to install package");
            }

            // wusa needs a real file path, so the content URI is resolved to its full name through
            // the Vfs layer.
            string file = VfsFile.Open(uri,null).FullName;

            string arguments = context.Variables.Parse(context.Environment,context.Data.Arguments,true,null);
            // The package path is quoted so a path with spaces stays a single argument, and the
            // parsed user arguments follow it.
            ProcessStartInfo info = new ProcessStartInfo(Environment.GetFolderPath(Environment.SpecialFolder.System)+"\\wusa.exe",$"\"{file}\" {arguments}") {
                UseShellExecute=false,
                WindowStyle=ProcessWindowStyle.Normal
            };

            using(ProcessMonitor monitor = ProcessMonitor.Execute(info,false)) {
                if(monitor==null) {
                    throw new AgentException("Failed to execute WUSA");
                }

                try {
                    // Waits with no timeout; exceptions are swallowed so the exit code is still
                    // read below.
                    monitor.WaitForExit(-1);
                } catch {
                    // Ignore any possible exceptions here
                }

                int exitCode = monitor.ExitCode;

                // The return code is stored only when a variable with a non-empty name is
                // configured, as a decimal string such as "3010", and it is set even when the code
                // then fails the action.
                if(!string.IsNullOrEmpty(context.Data.ReturnCodeVariable?.Name)) {
                    context.Variables.Set(context,context.Data.ReturnCodeVariable,exitCode.ToString());
                }

                // 1641 and 3010 count as success because a restart was started or is needed; any
                // other non-zero code throws.
                switch(exitCode) {
                    case 0: // Success - No restart needed
                    case 1641: // Success - Restart initiated
                    case 3010: // Success - Restart needed
                        break;
                    default:
                        throw new AgentException($"Installation of update package failed [{exitCode}");
                }
            }
        });

        // Runs after the install handler so the policies applied by the first handler are put
        // back.
        yield return new ActionContextHandler(ActionContext.Device, // Restore original installer policies
        static (context) => {
            if(context.Action.Context==ActionContext.ElevatedUser) {
                if(context.State.OriginalPolicies!=null) {
                    MsiElevation.RestoreInstallPolicies(context.State.OriginalPolicies,context.Environment.UserSession?.UserID);
                }
            }
        });
    }
}
