using System;
using System.ComponentModel;

using Action = Galdezo.Deploy.Action;

namespace Galdezo.Deploy.FileSystem.Actions
{
    using Common;
    using Progress = Galdezo.Deploy.Progress;

    /// <summary>
    /// Action that maps a drive-letter to a network location
    /// </summary>
    public class DriveMapConnect : ActionHandler<DriveMapConnect.Data>
    {
        /// <summary>
        /// The action request
        /// </summary>
        public class Data
        {
            /// <summary>
            /// The device to map
            /// </summary>
            public string drive;

            /// <summary>
            /// The uri to map the device to
            /// </summary>
            public string path;

            /// <summary>
            /// Optional username if not using credentials
            /// </summary>
            public string username;

            /// <summary>
            /// Optional password if not using credentials
            /// </summary>
            public string password;

            /// <summary>
            /// Whether to persist across reboots or not, defaults to false
            /// </summary>
            public bool persistent = false;
        }

        /// <summary>
        /// See <see cref="ActionHandler{T}.Concurrency(DeployContext, Action, out string)"/>.
        /// </summary>
        public override ActionConcurrency Concurrency(DeployContext context, Action action, out string category)
        {
            category = "drivemap";
            return ActionConcurrency.Shared;
        }

        /// <summary>
        /// See <see cref="ActionHandler{T}.Execute(DeployContext, Action, T, Credential, Progress, bool, VariableSet, ExecuteContext)"/>. 
        /// </summary>
		protected override void Execute(DeployContext context, Action action, Data data, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext)
        {
            if (credential != null)
            {
                int error = Slvwnet.AddConnection(data.drive, variables.Parse(context, data.path), credential.Identity, credential.Password, data.persistent);
                if (error != 0)
                    throw new Win32Exception(error);
            }
            else
            {
                int error = Slvwnet.AddConnection(data.drive, variables.Parse(context, data.path), variables.Parse(context, data.username), data.password, data.persistent);
                if (error != 0)
                    throw new Win32Exception(error);
            }
        }
    }
}
