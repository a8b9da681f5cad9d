/*
 * Copies a directory tree through the virtual file system under the given copy policy, creating
 * the destination first unless the policy is Always.
 */
using System;
using System.IO;

using Galdezo.Deploy;
using Galdezo.Vfs;
using Galdezo.Common;

namespace Galdezo.Deploy.FileSystem.Actions {
	public class DirCopy : ActionHandler<DirCopy.Data> {
		protected override void Execute(DeployContext context, Action action, Data data, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext) {
			
			// The action's credential is used only for user-context actions that have one; in
			// every other case the Impersonator receives null.
			using (new Impersonator(action.context == ActionContext.User ? credential != null ? credential.ToNetworkCredential() : null : null)) {
				VfsDirectory src = VfsDirectory.Open(variables.Parse(context, data.source));
				VfsDirectory dest = VfsDirectory.Open(variables.Parse(context, data.destination));

				if (data.policy != CopyPolicy.Always && !dest.Exists)
					dest.Create();

				src.CopyTo(dest, data.policy);
			}
		}

		public class Data {
			public string source;
			public string destination;

			public CopyPolicy policy;
		}
	}
}
