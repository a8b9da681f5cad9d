using Galdezo.Vfs;
using System;
using System.Linq;

using Action = Galdezo.Deploy.Action;

namespace Galdezo.Deploy.FileSystem.Actions
{
    using Common;
    using Progress = Galdezo.Deploy.Progress;

    /// <summary>
    /// Action that deletes a file or a set of files
    /// </summary>
    public class FileDelete : ActionHandler<FileDelete.Data>
    {
        /// <summary>
        /// The action request
        /// </summary>
        public class Data
        {
            /// <summary>
            /// The source path, can be a file or a wildcard
            /// </summary>
            public string source;

            /// <summary>
            /// The filter to use, can contain wildcards but only files that match the wildcard in the filename will be deleted
            /// </summary>
            public string filter = "";
        }

        /// <summary>
        /// See <see cref="ActionHandler{T}.Execute(DeployContext, Action, T, Credential, Progress, bool, VariableSet, ExecuteContext)"/>. 
        /// </summary>
		protected override void Execute(DeployContext context, Action action, Data data, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext)
        {
            string sourcePath = variables.Parse(context, data.source);

            System.Net.NetworkCredential networkCredentials = credential != null ? credential.ToNetworkCredential() : null;
            System.Net.NetworkCredential actionNetworkCredentials = action.context == ActionContext.Device ? networkCredentials : null;

            using (new Impersonator(actionNetworkCredentials))
            {
                string sourcePattern = data.filter.Length == 0 ? VfsEntry.GetFileName(sourcePath) : data.filter;
                if (sourcePattern.Contains('*') || (VfsEntry.IsNative(sourcePath) && sourcePattern.Contains('?')))
                {
                    VfsDirectory.Open(VfsEntry.GetDirectoryName(sourcePath), networkCredentials).Delete(sourcePattern);
                }
                else
                {
                    VfsFile.Open(sourcePath, networkCredentials).Delete();
                }
            }
        }
    }
}
