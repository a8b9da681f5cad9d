/*
 * Stops running processes that match a variable-expanded name. The name is reduced to the form
 * Process.ProcessName uses, and every local process is compared against it case-insensitively. For
 * user-context actions the search is limited to the deploy user's session. Each match is killed,
 * and the handler then waits a bounded time for it to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using Galdezo.Logger;
using Galdezo.Deploy;

namespace Galdezo.Deploy.Process.Actions
{
    public class ProcessStop : ActionHandler<ProcessStop.Data>
    {
        protected override void Execute( DeployContext context, Action action, Data data, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext )
        {
            var name = variables.Parse( context, data.name, true );

            {
                // Matching uses the bare process name. "C:\Tools\App.EXE" becomes "App", while
                // "C:\Tools\app" becomes "app" because only a .exe suffix is removed.
                if ( name.EndsWith( ".exe", StringComparison.OrdinalIgnoreCase ) )
                    name = Path.GetFileNameWithoutExtension( name );
                else
                    name = Path.GetFileName( name );

                System.Diagnostics.Process[] processesLocal = System.Diagnostics.Process.GetProcesses();
                for ( int i = 0; i < processesLocal.Length; i++ )
                {
                    System.Diagnostics.Process process = processesLocal[i];

                    // In the user context with a known user, processes from other sessions are
                    // skipped. Other contexts search all sessions.
                    if ( action.context == ActionContext.User && context.User != null && process.SessionId != context.User.SessionID )
                        continue;

                    // The match ignores case, and processes that have already exited are not
                    // killed again.
                    if ( string.Equals( name, process.ProcessName, StringComparison.OrdinalIgnoreCase ) && !process.HasExited )
                    {
                        process.Kill();

                        try
                        {
                            // Waits up to 20000 ms after Kill. Only this wait is guarded: a
                            // failure here is logged as a warning with the process ID, and the
                            // loop continues.
                            process.WaitForExit( 20000 );
                        }
                        catch
                        {
                            LogManager.Write( LogLevel.Warning, "Unable to shutdown process! Id: {0}", process.Id );
                        }
                    }
                }
            }
        }

        public class Data
        {
            public string name = null;
        }
    }
}
