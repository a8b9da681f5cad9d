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
    /// Action that installs a font
    /// </summary>
    public class FontInstall : ActionHandler<FontInstall.Data, FontInstall.ContextData>
    {
        /// <summary>
        /// The action request
        /// </summary>
        public class Data
        {
            /// <summary>
            /// The font file path
            /// </summary>
            public string path;

            /// <summary>
            /// The copy policy to use, default is CopyPolicy.Newer
            /// </summary>
            public CopyPolicy policy = CopyPolicy.Newer;
        }

        /// <summary>
        /// The action context data
        /// </summary>
        public class ContextData : HandlerContext
        {
            /// <summary>
            /// Temporary destination path
            /// </summary>
            public string path;
        }

        /// <summary>
        /// See <see cref="ActionHandler{T}.PreExecute(DeployContext, Action, T, HandlerContext, Credential, VariableSet)"/>. 
        /// </summary>
		protected override void PreExecute(DeployContext context, Action action, Data data, ContextData handlerContext, Credential credential, VariableSet variables)
        {
            /* prepare temporary destination if action is executing in user context */
            handlerContext.path = action.context == ActionContext.User ? GetTempFile() : null;
        }

        /// <summary>
        /// See <see cref="ActionHandler{T}.Execute(DeployContext, Action, T, Credential, Progress, bool, VariableSet, ExecuteContext)"/>. 
        /// </summary>
		protected override void Execute(DeployContext context, Action action, Data data, ContextData handlerContext, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext)
        {
            System.Net.NetworkCredential networkCredentials = credential != null ? credential.ToNetworkCredential() : null;
            System.Net.NetworkCredential actionNetworkCredentials = action.context == ActionContext.Device ? networkCredentials : null;

            using (new Impersonator(actionNetworkCredentials))
            {
                VfsFile fileSource = VfsFile.Open(variables.Parse(context, data.path), networkCredentials);
                if (handlerContext.path != null)
                {
                    /* when running in user context copy to temporary destination and get the destination path */
                    fileSource.CopyTo(VfsFile.Open(handlerContext.path, networkCredentials), default(CopyPolicy));
                    Font.Install(FontStore.GetPath(fileSource.Name));
                }
                else
                {
                    /* install font */
                    Font.Install(FontStore.Copy(new System.IO.FileInfo(fileSource.FullName), data.policy, CopyPolicyFlags.None, null));
                }
            }
        }

        /// <summary>
        /// See <see cref="ActionHandler{T}.PostExecute(DeployContext, Action, T, HandlerContext, Credential, VariableSet)"/>. 
        /// </summary>
		protected override void PostExecute(DeployContext context, Action action, Data data, ContextData handlerContext, Credential credential, VariableSet variables)
        {
            if (action.context == ActionContext.User && handlerContext.path != null)
            {
                /* delete temporary destination */
                try
                {
                    /* when running in user context copy the font from the temporary destination */
                    FontStore.Copy(new System.IO.FileInfo(VfsFile.Open(handlerContext.path).FullName), data.policy, CopyPolicyFlags.None, new System.IO.FileInfo(data.path).Name);
                }
                finally
                {
                    System.IO.File.Delete(handlerContext.path);
                }
            }
        }
    }
}
