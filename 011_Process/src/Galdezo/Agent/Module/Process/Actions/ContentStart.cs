/*
 * Runs a piece of deployment content as a process for an agent action, and can write the process's
 * output and exit code back into action variables. Create yields three handlers in order. The
 * first, in Device context, takes a snapshot of registry policies. The second, in the action's own
 * context, resolves the content and credential, starts the process and waits for it. The third, in
 * Device context, puts the policies back. The snapshot passes from the first step to the last
 * through State.OriginalPolicies.
 */
using Galdezo.Agent.Shared;
using Galdezo.Vfs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Galdezo.Agent.Module.Process.Actions
{
    public sealed class ContentStart : ActionHandler<ContentStart.Data, ContentStart.State>
    {
        /// <summary>
        /// Per-run state shared by the handlers. OriginalPolicies is filled only by CapturePolicies
        /// on Windows for ElevatedUser actions and stays null otherwise.
        /// </summary>
        public sealed class State : ContextState
        {
            public object[] OriginalPolicies { get; set; }
        }

        public sealed class Data : ContextData
        {
            public string Parameters { get; init; }
            public string Directory { get; init; }
            public ProcessDisplay Display { get; init; }
            public bool Wait { get; init; }
            /// <summary>
            /// When null, every exit code is accepted. When set, any exit code not in the array
            /// fails the action, so an empty array rejects every code.
            /// </summary>
            public int[] SuccessReturnCodes { get; init; }

            public VariableOutput ErrorVariable { get; init; }
            public VariableOutput OutputVariable { get; init; }
            public VariableOutput ReturnCodeVariable { get; init; }
        }

        public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
        {
            yield return new ActionContextHandler(ActionContext.Device, CapturePolicies);

            yield return new ActionContextHandler(context.Action.Context, delegate (ActionExecuteContext context)
            {
                Credential credential = null;

                Uri contentUri = null;

                // Content is required. If the ContentId attribute is missing or its link is not a
                // ContentRef, contentUri stays null and the action throws below.
                if (context.Action.Attributes.TryGetValue("ContentId", out var attContent))
                {
                    if (attContent.Link is ContentRef contentRef)
                    {
                        contentUri = Shared.Agent.Instance.GetContent(context, contentRef, true);
                    }
                }

                // The credential is optional. Without a CredentialId link, no user name or
                // password is set on the start info.
                if (context.Action.Attributes.TryGetValue("CredentialId", out var attCredential) && attCredential.Link != null)
                {
                    credential = Shared.Agent.Instance.GetCredential(context.Environment, attCredential.Link.ID);
                }

                if (contentUri == null)
                    throw new SystemException("No content specified");

                VfsFile file = VfsFile.Open(contentUri);

                // Streams are redirected only when the action waits, the window is hidden and at
                // least one of the error or output variables has a name. For example, Wait = true,
                // Display = Hidden and an output variable named "out" redirect all three streams.
                // The same settings with a visible window redirect nothing and leave the variables
                // unset.
                var redirect = context.Data.Wait && context.Data.Display == ProcessDisplay.Hidden && (!string.IsNullOrEmpty(context.Data.ErrorVariable?.Name) || !string.IsNullOrEmpty(context.Data.OutputVariable?.Name));

                // The window style cast relies on ProcessDisplay values matching
                // ProcessWindowStyle values by number. Shell execute is off because .NET requires
                // that for both stream redirection and starting as another user.
                var startInfo = new ProcessStartInfo(file.FullName)
                {
                    UseShellExecute = false,
                    WindowStyle = (ProcessWindowStyle)context.Data.Display,
                    RedirectStandardInput = redirect,
                    RedirectStandardOutput = redirect,
                    RedirectStandardError = redirect,
                    CreateNoWindow = redirect,
                };

                // Parameters and directory may hold variable references, which are expanded
                // against the environment before use.
                if (!string.IsNullOrEmpty(context.Data.Parameters))
                    startInfo.Arguments = context.Variables.Parse(context.Environment, context.Data.Parameters);

                if (!string.IsNullOrEmpty(context.Data.Directory))
                    startInfo.WorkingDirectory = context.Variables.Parse(context.Environment, context.Data.Directory);

                // Set the user profile and login information on Windows when starting a process as another user
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && credential != null)
                {
                    // Only the user name, password and domain are taken from the credential, and
                    // the user's profile is not loaded.
                    var networkCredential = credential.ToNetworkCredential();

                    startInfo.LoadUserProfile = false;
                    startInfo.UserName = networkCredential.UserName;
                    startInfo.Password = networkCredential.SecurePassword;
                    startInfo.Domain = networkCredential.Domain;
                }

                using (var process = ProcessMonitor.Execute(startInfo, true))
                {
                    // With no process returned, the handler ends without setting any variable or
                    // checking a return code.
                    if (process == null)
                        return;

                    // ElevatedUser actions are waited on even when Wait is false, so their exit
                    // code is read and checked before this handler returns.
                    if (context.Data.Wait || context.Action.Context == ActionContext.ElevatedUser)
                    {
                        if (context.Data.Wait)
                        {
                            if (startInfo.RedirectStandardError || startInfo.RedirectStandardOutput)
                            {
                                string textError = string.Empty;

                                // Standard error is read on a worker task while standard output is
                                // read on this thread. This way, neither pipe can fill up and
                                // stall the child while the other is being read. textError is only
                                // read after the task has been waited on.
                                var taskError = startInfo.RedirectStandardError ? Task.Run(() => textError = process.StandardError.ReadToEnd()) : Task.CompletedTask;
                                var taskOutput = startInfo.RedirectStandardOutput ? process.StandardOutput.ReadToEnd() : string.Empty;

                                taskError.Wait();

                                if (!string.IsNullOrEmpty(context.Data.ErrorVariable?.Name))
                                    context.Variables.Set(context, context.Data.ErrorVariable, textError);

                                if (!string.IsNullOrEmpty(context.Data.OutputVariable?.Name))
                                    context.Variables.Set(context, context.Data.OutputVariable, taskOutput);
                            }
                        }

                        try
                        {
                            // Redirecting messes up the automatic wait so we need to wait ourselves
                            process.WaitForExit(-1);
                        }
                        catch { }

                        var returnCode = process.ExitCode;

                        // The return code variable is written before the success check, so it
                        // holds the code even when the action then fails.
                        if (!string.IsNullOrEmpty(context.Data.ReturnCodeVariable?.Name))
                            context.Variables.Set(context, context.Data.ReturnCodeVariable, returnCode.ToString());

                        // For example, with SuccessReturnCodes [0, 3010], an exit code of 1 throws
                        // "Unexpected return code: 1".
                        if (context.Data.SuccessReturnCodes != null && !context.Data.SuccessReturnCodes.Contains(returnCode))
                            throw new SystemException($"Unexpected return code: {returnCode}");
                    }
                }
            });

            yield return new ActionContextHandler(ActionContext.Device, RestorePolicies);
        }

        /// <summary>
        /// Takes a snapshot of registry policy state only for ElevatedUser actions on Windows. In
        /// every other case OriginalPolicies stays null. A missing user session passes a null user
        /// ID.
        /// </summary>
        private static void CapturePolicies(ActionExecuteContext context)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                if (context.Action.Context == ActionContext.ElevatedUser)
                    context.State.OriginalPolicies = RegistryPolicyBackup.CaptureRegistryState(context.Environment.UserSession?.UserID);
        }

        /// <summary>
        /// Puts back the snapshot taken by CapturePolicies under the same platform and context
        /// checks. It does nothing when no snapshot was stored.
        /// </summary>
        private static void RestorePolicies(ActionExecuteContext context)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                if (context.Action.Context == ActionContext.ElevatedUser)
                    if (context.State.OriginalPolicies != null)
                        RegistryPolicyBackup.RestoreRegistryState(context.State.OriginalPolicies, context.Environment.UserSession?.UserID);
        }
    }
}
