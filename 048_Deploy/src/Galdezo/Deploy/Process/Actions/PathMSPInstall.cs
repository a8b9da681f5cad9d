/*
 * Applies a Windows Installer patch by running msiexec with /p. PreExecute resolves the
 * variable-expanded patch location to a local path, copying a non-native file to a temp file and
 * flagging it for cleanup. For elevated-user actions it also saves registry policy state. Execute
 * starts msiexec, waits for it and fails on an unaccepted exit code. PostExecute restores the
 * saved registry state and deletes the temp copy, using what PreExecute stored in ContextData.
 */
using System;
using System.Diagnostics;
using Galdezo.Deploy;
using Galdezo.Deploy.Process;
using Galdezo.Vfs;

namespace Galdezo.Deploy.Process.Actions
{
    public class PathMSPInstall : ActionHandler<PathMSPInstall.Data, PathMSPInstall.ContextData>
    {
        /// <summary>
        /// Reports ActionConcurrency.Unlimited under the scope name "system".
        /// </summary>
        public override ActionConcurrency Concurrency( DeployContext context, Action action, out string scope )
        {
            scope = "system";
            return ActionConcurrency.Unlimited;
        }

        /// <summary>
        /// Both branches resolve data.path the same way; only the credential branch supplies a
        /// network credential to VfsFile.Open.
        /// </summary>
        protected override void PreExecute( DeployContext context, Action action, Data data, ContextData handlerContext, Credential credential, VariableSet variables )
        {
            if ( credential != null )
            {
                var path = VfsFile.Open( variables.Parse( context, data.path, true ), credential.ToNetworkCredential() );

                // A native file is kept as is. Otherwise the patch is copied to a new temp file,
                // and clean tells PostExecute to delete it afterwards.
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
                var path = VfsFile.Open( variables.Parse( context, data.path, true ), null );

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

            // Only elevated-user actions capture registry policies, under the deploy user's ID or
            // under null when no user is set.
            if ( action.context == ActionContext.ElevatedUser )
                handlerContext.originalPolicies = RegistryPolicyBackup.CaptureRegistryState( context.User != null ? context.User.UserID : null );
        }

        protected override void Execute( DeployContext context, Action action, Data data, ContextData handlerContext, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext )
        {
            // Example: path C:\pkg\fix.msp and arguments /qn produce: /p "C:\pkg\fix.msp" /qn.
            // Only the path is quoted.
            var os = new ProcessStartInfo( "msiexec", "/p \"" + handlerContext.path + "\" " + variables.Parse( context, data.arguments, true ) );

            os.UseShellExecute = false;

            System.Diagnostics.Process p = null;

            try
            {
                // With a credential, the start goes through ProcessHelper.StartProcessAsUser using
                // that account's name, secure password and domain, without loading its profile.
                // Without one, Process.Start uses the current account.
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

                // A null process means nothing was started, and that is reported as a failure.
                if ( p == null )
                    throw new SystemException( "Process start failed" );

                // Exceptions while waiting are ignored so that the exit code is still examined.
                try
                {
                    ProcessHelper.WaitForProcessExit( p );
                }
                catch ( Exception ) { }

                // Exit codes 0, 1641 and 3010 are accepted. Any other code raises a
                // SystemException naming the code.
                if ( p.ExitCode != 0 && p.ExitCode != 1641 && p.ExitCode != 3010 )
                    throw new SystemException( "Process failed (ExitCode: " + p.ExitCode.ToString() );
            }
            finally
            {
                // The finally block disposes the process object on success and on failure alike.
                if ( p != null )
                    p.Dispose();
            }
        }

        /// <summary>
        /// Puts registry policies back for elevated-user actions, then deletes the temp patch copy
        /// when clean was set.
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

        public class Data
        {
            public string path = null;
            public string arguments = "";
        }

        /// <summary>
        /// State passed from PreExecute to Execute and PostExecute: the local patch path, whether
        /// it is a temp copy, and the captured policies.
        /// </summary>
        public class ContextData : HandlerContext
        {
            public object[] originalPolicies = null;
            public string path = null;
            public bool clean = false;
        }
    }
}
