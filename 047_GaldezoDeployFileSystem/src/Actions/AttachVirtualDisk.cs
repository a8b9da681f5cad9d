/*
 * Attaches a virtual disk file for a deploy action, optionally at a mount folder that is created
 * first when missing; both paths are expanded through the action's variable set before use.
 */
using System;
using System.IO;

using Galdezo.Deploy;
using Galdezo.Vfs;
using Galdezo.Common;

namespace Galdezo.Deploy.FileSystem.Actions {
	public class AttachVirtualDisk : ActionHandler<AttachVirtualDisk.Data> {
		/// <summary>
		/// Places attach actions in the "FileSystem" concurrency category with shared access.
		/// </summary>
		public override ActionConcurrency Concurrency(DeployContext context, Action action, out string category) {
			category = "FileSystem";
			return ActionConcurrency.Shared;
		}

		protected override void Execute(DeployContext context, Action action, Data data, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext) {
			string path;
			// A blank or whitespace path means no mount folder, and null is then passed to Attach.
			if (!string.IsNullOrWhiteSpace(data.path)) {
				path = variables.Parse(context, data.path);

				if (path != null && !Directory.Exists(path))
					Directory.CreateDirectory(path);
			} else
				path = null;

			VirtualDiskManager.Attach(variables.Parse(context, data.diskPath), path, data.readOnly);
		}

		public class Data {
			public string diskPath;
			public string path;
			public bool readOnly;
		}
	}
}
