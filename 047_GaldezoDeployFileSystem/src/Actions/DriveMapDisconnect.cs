using System;
using System.ComponentModel;
using System.Linq;

using Action = Galdezo.Deploy.Action;

namespace Galdezo.Deploy.FileSystem.Actions
{
    using Common;
    using Progress = Galdezo.Deploy.Progress;

    /// <summary>
    /// Action that removes a mapped drive-letter from a network location
    /// </summary>
    public class DriveMapDisconnect : ActionHandler<DriveMapDisconnect.Data>
    {
        /// <summary>
        /// The action request
        /// </summary>
        public class Data
        {
            /// <summary>
            /// The device to map, or * for all drive-letters
            /// </summary>
            public string drive;

            /// <summary>
            /// Whether to force the disconnect or not, defaults to false
            /// </summary>
            public bool force = false;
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
            int error = Slvwnet.RemoveConnection(data.drive, data.force);
            if (error != 0)
                throw new Win32Exception(error);
        }
    }
}
