/*
 * Detaches a virtual disk, passing its expanded path and, when a mount folder is given, that
 * folder's expanded path; a blank folder field is sent as null.
 */
using System;
using Galdezo.Common;

namespace Galdezo.Deploy.FileSystem.Actions {
	public class DetachVirtualDisk : ActionHandler<DetachVirtualDisk.Data> {
		/// <summary>
		/// Uses the same shared "FileSystem" concurrency category as attaching.
		/// </summary>
		public override ActionConcurrency Concurrency(DeployContext context, Action action, out string category) {
			category = "FileSystem";
			return ActionConcurrency.Shared;
		}

		protected override void Execute(DeployContext context, Action action, Data data, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext) {
			VirtualDiskManager.Detach(variables.Parse(context, data.diskPath), !String.IsNullOrWhiteSpace(data.path) ? variables.Parse(context, data.path) : null);
		}

		public class Data {
			public string diskPath;
			public string path;
		}
	}
}
