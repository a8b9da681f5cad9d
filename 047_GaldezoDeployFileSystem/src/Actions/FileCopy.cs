using Galdezo.Vfs;
using System;
using System.Collections.Generic;
using System.Linq;

using Action = Galdezo.Deploy.Action;

namespace Galdezo.Deploy.FileSystem.Actions
{
    using Common;
    using Progress = Galdezo.Deploy.Progress;

    /// <summary>
    /// Action that copies a file or a set of files
    /// </summary>
    public class FileCopy : ActionHandler<FileCopy.Data>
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
            /// The destination directory
            /// </summary>
            public string destination;

            /// <summary>
            /// The policy to use while copying
            /// </summary>
            public CopyPolicy policy;
        }

        /// <summary>
        /// See <see cref="ActionHandler{T}.Execute(DeployContext, Action, T, Credential, Progress, bool, VariableSet, ExecuteContext)"/>. 
        /// </summary>
		protected override void Execute(DeployContext context, Action action, Data data, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext)
        {
            string sourcePath = variables.Parse(context, data.source);
            string destinationPath = variables.Parse(context, data.destination);

            System.Net.NetworkCredential networkCredentials = credential != null ? credential.ToNetworkCredential() : null;
            System.Net.NetworkCredential actionNetworkCredentials = action.context == ActionContext.Device ? networkCredentials : null;

            using (new Impersonator(actionNetworkCredentials))
            {
                string sourcePattern = VfsEntry.GetFileName(sourcePath);
                VfsDirectory destination = VfsDirectory.Open(destinationPath, networkCredentials);
                if (sourcePattern.Contains('*') || (VfsEntry.IsNative(sourcePath) && sourcePattern.Contains('?')))
                {
                    VfsDirectory.Open(VfsEntry.GetDirectoryName(sourcePath), networkCredentials).CopyTo(destination, sourcePattern, data.policy);
                }
                else
                {
                    VfsFile source = VfsFile.Open(sourcePath, networkCredentials);
                    if (data.policy != CopyPolicy.Exists)
                    {
                        if (!destination.Exists)
                            destination.Create();
                    }
                    source.CopyTo(VfsFile.Open(destination.Combine(source.Name), networkCredentials), data.policy);
                }
            }
        }
    }
}
