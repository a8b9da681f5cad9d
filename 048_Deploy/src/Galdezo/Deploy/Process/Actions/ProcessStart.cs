/*
 * Launches an arbitrary program or document named by the action, optionally waiting for it and
 * checking its exit code. PreExecute resolves the variable-expanded name through the virtual file
 * system, copying a non-native file to a temp file. If the name cannot be opened as a location,
 * the parsed name is used as-is. Execute chooses shell or direct launch from whether a temp copy
 * exists, applies arguments, working directory and window style, and decides whether to wait.
 * PostExecute restores registry policies captured for elevated-user actions and deletes the temp
 * copy.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security;
using Galdezo.Logger;
using Galdezo.Deploy;
using Galdezo.Deploy.Process;
using Galdezo.Vfs;

namespace Galdezo.Deploy.Process.Actions
{
    public class ProcessStart : ActionHandler<ProcessStart.Data, ProcessStart.ContextData>
    {
        /// <summary>
        /// Fills handlerContext.path and, for a temp copy, sets clean. Registry capture sits inside
        /// the same try block, so it is skipped when the name falls back to its raw form.
        /// </summary>
        protected override void PreExecute( DeployContext context, Action action, Data data, ContextData handlerContext, Credential credential, VariableSet variables )
        {
            try
            {
                if ( credential != null )
                {
                    var path = VfsFile.Open( variables.Parse( context, data.name, true ), credential.ToNetworkCredential() );

                    // Native files run from their own location. Any other file is copied to a temp
                    // file, which also switches Execute to a direct launch and a forced wait.
                    if ( path.Native )
                        handlerContext.path = path.FullName;
                    else
                    {
                        var temp = VfsFile.Open( BaseHandler.GetTempFile() );

                        path.CopyTo( temp, CopyPolicy.Always );

                        handlerContext.path = temp.FullName;
                        handlerContext.clean = true;
                    }
                }
                else
                {
                    var path = VfsFile.Open( variables.Parse( context, data.name, true ), null );

                    if ( path.Native )
                        handlerContext.path = path.FullName;
                    else
                    {
                        var temp = VfsFile.Open( BaseHandler.GetTempFile() );

                        path.CopyTo( temp, CopyPolicy.Always );

                        handlerContext.path = temp.FullName;
                        handlerContext.clean = true;
                    }
                }

                if ( action.context == ActionContext.ElevatedUser )
                    handlerContext.originalPolicies = RegistryPolicyBackup.CaptureRegistryState( context.User != null ? context.User.UserID : null );
            }
            catch ( UriFormatException )
            {
                // When VfsFile.Open raises UriFormatException, the parsed name is kept unchanged
                // and clean stays false. Such a name is started through the shell and no registry
                // state is captured for it.
                handlerContext.path = variables.Parse( context, data.name, true );
            }
        }

        protected override void Execute( DeployContext context, Action action, Data data, ContextData handlerContext, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext )
        {
            var os = new ProcessStartInfo( handlerContext.path );

            // Temp copies are started directly, and every other path goes through the shell. For
            // example, a native C:\tools\a.exe uses shell execute, while a copied remote file does
            // not.
            os.UseShellExecute = !handlerContext.clean;

            if ( data.parameters != null && data.parameters.Length > 0 )
                os.Arguments = variables.Parse( context, data.parameters, true );

            if ( data.directory != null && data.directory.Length > 0 )
                os.WorkingDirectory = variables.Parse( context, data.directory, true );

            // ProcessDisplay is cast numerically to ProcessWindowStyle, so its values must line up
            // with that enum.
            os.WindowStyle = ( ProcessWindowStyle )data.display;

            System.Diagnostics.Process p = null;

            try
            {
                if ( credential != null )
                {
                    var networkCredential = credential.ToNetworkCredential();

                    os.LoadUserProfile = false;
                    os.UserName = networkCredential.UserName;
                    os.Password = networkCredential.SecurePassword;
                    os.Domain = networkCredential.Domain;

                    p = ProcessHelper.StartProcessAsUser( os );
                }
                else
                    p = System.Diagnostics.Process.Start( os );

                // A null process is treated as nothing to track and returns without error or wait.
                if ( p == null )
                    return;

                // The handler waits when a temp copy must outlive the run until PostExecute
                // deletes it, when data.wait asks for it, or when an elevated-user action needs
                // the process finished before the registry restore.
                if ( handlerContext.clean || data.wait || action.context == ActionContext.ElevatedUser )
                {
                    try
                    {
                        ProcessHelper.WaitForProcessExit( p );
                    }
                    catch ( Exception ) { }
                }

                try
                {
                    // Exit codes are checked only when data.wait is set, successReturnCodes is
                    // non-null and the process has exited. For example, codes {0, 3} accept 3 and
                    // reject 1.
                    if ( data.wait && data.successReturnCodes != null && p.HasExited && !data.successReturnCodes.Contains( p.ExitCode ) )
                        throw new SystemException( "Process failed (ExitCode: " + p.ExitCode.ToString() );
                }
                catch ( SystemException )
                {
                    // Only the exit-code SystemException is passed on. Other exceptions from
                    // querying the process, such as reading HasExited or ExitCode, are ignored.
                    throw;
                }
                catch ( Exception )
                {
                }
            }
            finally
            {
                if ( p != null )
                    p.Dispose();
            }
        }

        /// <summary>
        /// Restores registry policies for elevated-user actions, then deletes the temp copy of the
        /// program when clean was set.
        /// </summary>
        protected override void PostExecute( DeployContext context, Action action, Data data, ContextData handlerContext, Credential credential, VariableSet variables )
        {
            switch ( action.context )
            {
                case ActionContext.ElevatedUser:
                    if ( handlerContext.originalPolicies != null )
                        RegistryPolicyBackup.RestoreRegistryState( handlerContext.originalPolicies, context.User != null ? context.User.UserID : null );

                    break;
            }

            if ( handlerContext.clean )
                VfsFile.Open( handlerContext.path ).Delete();
        }

        /// <summary>
        /// Action settings: name is the target to launch, parameters and directory are optional and
        /// variable-expanded, and successReturnCodes applies only together with wait.
        /// </summary>
        public class Data
        {
            public string name;
            public string parameters = "";
            public string directory = null;
            public ProcessDisplay display;
            public bool wait = false;
            public int[] successReturnCodes;
        }

        public class ContextData : HandlerContext
        {
            public object[] originalPolicies = null;
            public string path = null;
            public bool clean = false;
        }
    }
}
