using Galdezo.Vfs;
using System;

using Action = Galdezo.Deploy.Action;

namespace Galdezo.Deploy.FileSystem.Actions
{
    using Common;
    using Progress = Galdezo.Deploy.Progress;

    /// <summary>
    /// Action that deletes a directory
    /// </summary>
    public class DirDelete : ActionHandler<DirDelete.Data>
    {
        /// <summary>
        /// The action request
        /// </summary>
        public class Data
        {
            /// <summary>
            /// The directory path
            /// </summary>
            public string path;

            /// <summary>
            /// Whether the directory should be deleted recursively or not
            /// </summary>
            public bool recursive = true;
        }

        /// <summary>
        /// See <see cref="ActionHandler{T}.Execute(DeployContext, Action, T, Credential, Progress, bool, VariableSet, ExecuteContext)"/>. 
        /// </summary>
		protected override void Execute(DeployContext context, Action action, Data data, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext)
        {
            System.Net.NetworkCredential networkCredentials = credential != null ? credential.ToNetworkCredential() : null;
            System.Net.NetworkCredential actionNetworkCredentials = action.context == ActionContext.Device ? networkCredentials : null;

            using (new Impersonator(actionNetworkCredentials))
            {
                VfsDirectory dir = VfsDirectory.Open(variables.Parse(context, data.path), networkCredentials);
                dir.Delete();
            }
        }
    }
}
