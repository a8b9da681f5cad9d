/*
 * Launches a Mac application through /usr/bin/open after checking that MacApp can find it, with
 * the identity and parameters first expanded through the action's variables. The open arguments
 * are built from the action's flags. When Wait is set, the handler can capture standard output and
 * error into variables, waits for exit, stores the exit code and fails if that code is not in the
 * allowed list. Without Wait, it returns right after starting the process.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.Versioning;

using Galdezo.Agent.Shared;
using Galdezo.Common;


namespace Galdezo.Agent.Module.App.Mac.Actions;


[SupportedOSPlatform("osx")]
public sealed class MacAppLaunch : ActionHandler<MacAppLaunch.Data, MacAppLaunch.State>
{
    public sealed class State : ContextState
    { }


    public sealed class Data : ContextData
    {
        public string Identity
        {
            get;
            init;
        } = null!;

        public string? Parameters
        {
            get;
            init;
        }

        public int Display
        {
            get;
            init;
        }

        public bool Background
        {
            get;
            init;
        }

        public bool NewInstance
        {
            get;
            init;
        }

        public bool Wait
        {
            get;
            init;
        }

        public int[]? SuccessReturnCodes
        {
            get;
            init;
        }

        public VariableOutput? ErrorVariable
        {
            get;
            init;
        }

        public VariableOutput? OutputVariable
        {
            get;
            init;
        }

        public VariableOutput? ReturnCodeVariable
        {
            get;
            init;
        }
    }


    public override IEnumerable<ActionHandler<Data, State>.ActionContextHandler> Create(ActionExecuteContext context)
    {
        yield return new ActionContextHandler(context.Action.Context, _ =>
        {
            string appIdentity = context.Variables.Parse(context.Environment, context.Data.Identity, true)!;
            string? args = context.Variables.Parse(context.Environment, context.Data.Parameters, true);

            if (MacApp.FindApp(appIdentity) == null)
            {
                throw new AgentException("Application could not be found: " + appIdentity + ".");
            }

            // Output is captured only when waiting and at least one of the error or output
            // variables has a name.
            bool detectVariables = context.Data.Wait && (!String.IsNullOrEmpty(context.Data.ErrorVariable?.Name) || !String.IsNullOrEmpty(context.Data.OutputVariable?.Name));

            // Example: NewInstance and Wait set with parameters x give "-Fn <escaped identity> --
            // -n -W --args x", and Display 1 adds --hide.
            ProcessStartInfo processInfo = new ProcessStartInfo("/usr/bin/open",
                $"-Fn {CmdLine.EscapeString(appIdentity)} --" +
                (context.Data.NewInstance ? " -n" : "") +
                (context.Data.Background ? " -g" : "") +
                (context.Data.Wait ? " -W" : "") +
                (context.Data.Display == 1 ? " --hide" : "") +
                (!String.IsNullOrWhiteSpace(args) ? " --args " + args : "")
            )
            {
                // Both streams are redirected so they can be read into variables, and Display is
                // cast straight to ProcessWindowStyle, where 1 is Hidden.
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                WindowStyle = (ProcessWindowStyle)context.Data.Display
            };

            using ProcessMonitor? processMonitor = ProcessMonitor.Execute(processInfo, false);

            // A null monitor ends the handler quietly, with no error raised.
            if (processMonitor == null)
            {
                return;
            }

            if (context.Data.Wait)
            {
                if (detectVariables)
                {
                    string? standardError = "";
                    // Standard error is drained on a separate task while standard output is read
                    // here, so neither pipe can fill up and stall the child while the other is
                    // being read.
                    Task stdErrTask = processInfo.RedirectStandardError ? Task.Run(() => standardError = processMonitor.StandardError.ReadToEnd()) : Task.CompletedTask;

                    string? standardOutput = processInfo.RedirectStandardOutput ? processMonitor.StandardOutput.ReadToEnd() : "";
                    stdErrTask.Wait();

                    if (!String.IsNullOrEmpty(context.Data.ErrorVariable?.Name))
                    {
                        context.Variables.Set(context, context.Data.ErrorVariable!, standardError);
                    }

                    if (!String.IsNullOrEmpty(context.Data.OutputVariable?.Name))
                    {
                        context.Variables.Set(context, context.Data.OutputVariable!, standardOutput);
                    }
                }

                // Any failure while waiting for exit is ignored, and the exit code is still read
                // below.
                try
                {
                    processMonitor.WaitForExit();
                }
                catch
                { }

                // Exceptions derived from SystemException, including the one for a disallowed
                // code, propagate; any other failure while reading the exit code or setting the
                // variable is dropped.
                try
                {
                    int returnCode = processMonitor.ExitCode;

                    if (!String.IsNullOrEmpty(context.Data.ReturnCodeVariable?.Name))
                    {
                        context.Variables.Set(context, context.Data.ReturnCodeVariable!, returnCode.ToString());
                    }

                    // A null list accepts every exit code; otherwise, for example, allowed codes
                    // {0, 1} make a return of 2 throw.
                    if (context.Data.SuccessReturnCodes != null && !context.Data.SuccessReturnCodes.Contains(returnCode))
                    {
                        throw new SystemException($"Application returned with error code {returnCode}");
                    }
                }
                catch (SystemException)
                {
                    throw;
                }
                catch (Exception)
                { }
            }
        });
    }
}
