/*
 * Runs an external process on one downloaded content item as an agent action, through three
 * handlers yielded in order: apply install policies, run, restore policies. The policy handlers
 * act only for ElevatedUser actions and hand the saved policies over in State. The run handler
 * resolves a single content attribute to a local path, builds the command line from resource
 * strings, that path and the parsed Arguments, waits for the process, and accepts only the listed
 * exit codes.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Galdezo.Agent.Shared;
using Galdezo.Agent.Shared.Win;
using Galdezo.Logger;
using Galdezo.Vfs;

namespace Galdezo.Agent.Module.App.Win.Actions;

[SupportedOSPlatform("windows")]
public sealed class ContentMSP : ActionHandler<ContentMSP.Data, ContentMSP.State>
{
    public override string ConcurrencyScope => "";
    public override ActionConcurrencyMode ConcurrencyMode => ActionConcurrencyMode.PerDevice;

    public sealed class State : ContextState
    {
        //Original MSI policies
        public object[]? OriginalPolicies { get; set; }
    }

    public sealed class Data : ContextData
    {
        public string Arguments { get; set; } = string.Empty;

        /// <summary>
        /// Init-only; a null variable or an empty Name means the exit code is not stored.
        /// </summary>
        public VariableOutput? ReturnCodeVariable
        {
            get => _ReturnCodeVariable;
            init => _ReturnCodeVariable = value;
        }

        private readonly VariableOutput? _ReturnCodeVariable;
    }

    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
    {
        //Apply MSI policies before installation
        yield return new ActionContextHandler(default(ActionContext), (context) =>
        {
            // The value returned here is kept so the last handler can pass it back to
            // RestoreInstallPolicies.
            if (context.Action.Context == ActionContext.ElevatedUser)
            {
                context.State.OriginalPolicies = MsiElevation.ApplyInstallPolicies(context.Environment.UserSession?.UserID);
            }
        });

        //Install MSP
        yield return new ActionContextHandler(context.Action.Context, (context) =>
        {
            // This is a two-minute wait; on timeout only a warning is logged.
            if (WinAppMutexWait.WaitForMutexRelease(TimeSpan.FromMinutes(2)) == false)
            {
                LogManager.Write(LogLevel.Warning, "Failed to wait for wmi");
            }

            Uri? mspContent = null;

            if (context.Action.Attributes.TryGetValue(ResourceStrings.ReadResourceString("", 58778), out var mspContentAttribute))
            {
                // No attribute, a null attribute or a link that is not a ContentRef leaves
                // mspContent null, which throws below.
                ContentRef? mspContentRef = mspContentAttribute?.Link as ContentRef;
                
                if(mspContentRef is not null)
                {
                    mspContent = Shared.Agent.Instance.GetContent(context, mspContentRef, false);
                }
            }

            //We should ALWAYS have an MSP file by this point
            if (mspContent == null)
                throw new SystemException("Failed to get MSP content");

            string Msp = VfsFile.Open(mspContent).FullName;
            string Arguments = context.Variables.Parse(context.Environment, context.Data.Arguments);

            // The pieces are concatenated as a leading string, the content path, a fixed middle
            // string, then the parsed Arguments. No separators are added in code, so any spacing
            // comes from those strings.
            ProcessStartInfo startInfo = new ProcessStartInfo(ResourceStrings.ReadResourceString("", 57835), ResourceStrings.ReadResourceString("", 60876) + Msp + ResourceStrings.ReadResourceString("", 62127) + Arguments)
            {
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Normal,
            };
            //Start the process
            using var msiexec = ProcessMonitor.Execute(startInfo);

            if (msiexec is null)
                throw new AgentException("Failed to start msiexec");

            //Wait for the process to exit
            try { msiexec.WaitForExit(); } catch { }

            //Get exit code
            int exitCode = msiexec.ExitCode;

            //Store exit code in variable if needed
            if (string.IsNullOrEmpty(context.Data.ReturnCodeVariable?.Name) == false)
            {
                // This runs before the success check, so the variable also receives failing codes.
                context.Variables.Set(context, context.Data.ReturnCodeVariable, exitCode.ToString());
            }

            //Accept known MSI success exit codes:
            //0 = Success
            //1641 = Success, restart initiated
            //3010 = Success, reboot required
            if (exitCode == 0 || exitCode == 1641 || exitCode == 3010)
            {
                return;
            }

            throw new AgentException($"Application install failed with code {exitCode}");
        });

        //Restore original MSI policies after installation
        yield return new ActionContextHandler(default(ActionContext), (context) =>
        {
            // Nothing is restored unless the first handler stored a non-null value for an
            // ElevatedUser action.
            if (context.Action.Context == ActionContext.ElevatedUser)
            {
                if (context.State.OriginalPolicies != null)
                {
                    MsiElevation.RestoreInstallPolicies(context.State.OriginalPolicies, context.Environment.UserSession?.UserID);
                }
            }
        });
    }
}
