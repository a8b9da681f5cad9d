using Galdezo.Vfs;
using System;

using Action = Galdezo.Deploy.Action;

namespace Galdezo.Deploy.FileSystem.Actions
{
    using Common;
    using Progress = Galdezo.Deploy.Progress;

    /// <summary>
    /// Action that moves a file or a set of files
    /// </summary>
    public class FileMove : ActionHandler<FileMove.Data>
    {
        /// <summary>
        /// The action request
        /// </summary>
        public class Data
        {
            /// <summary>
            /// The source path, can be an absolute path to a file
            /// </summary>
            public string source;

            /// <summary>
            /// The destination path, can be a directory or an absolute path to a file
            /// </summary>
            public string destination;

            /// <summary>
            /// Whether the destination can be overwritten if it exists or not
            /// </summary>
            public bool force;
        }

        /// <summary>
        /// See <see cref="ActionHandler{T}.Execute(DeployContext, Action, T, Credential, Progress, bool, VariableSet, ExecuteContext)"/>. 
        /// </summary>
		protected override void Execute(DeployContext context, Action action, Data data, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext)
        {
            string sourcePath = variables.Parse(context, data.source);
            string destinationPath = variables.Parse(context, data.destination);
            if (destinationPath.EndsWith("/") || destinationPath.EndsWith("\\"))
                destinationPath = destinationPath + VfsEntry.GetFileName(sourcePath);

            System.Net.NetworkCredential networkCredentials = credential != null ? credential.ToNetworkCredential() : null;
            System.Net.NetworkCredential actionNetworkCredentials = action.context == ActionContext.Device ? networkCredentials : null;

            using (new Impersonator(actionNetworkCredentials))
            {
                VfsFile sourceFile = VfsFile.Open(sourcePath, networkCredentials);
                VfsFile destinationFile = VfsFile.Open(destinationPath, networkCredentials);
                if (!sourceFile.Exists)
                    throw new System.IO.FileNotFoundException("SourceFile does not exist", sourcePath);
                if (!destinationFile.Parent.Exists)
                    destinationFile.Parent.Create();

                sourceFile.MoveTo(destinationFile, data.force);
            }
        }
    }
}
