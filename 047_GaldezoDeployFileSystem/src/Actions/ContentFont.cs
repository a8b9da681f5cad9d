/*
 * Installs a font from stored content in two phases: PreExecute copies the file into the font
 * store under the copy policy and records the returned path in the handler context, and Execute
 * installs from that recorded path.
 */
using System;
using System.IO;

using Galdezo.Deploy.Storage;
using Galdezo.Vfs;

namespace Galdezo.Deploy.FileSystem.Actions {
	public class ContentFont : ActionHandler<ContentFont.Data, ContentFont.ContextData> {
		protected override void PreExecute(DeployContext context, Action action, Data data, ContextData handlerContext, Credential credential, VariableSet variables) {
			string iPath = Content(context, action, data.content);

			if (iPath == null)
				throw new SystemException("No content could be resolved.");

			FileInfo iFile = new FileInfo(iPath);
			handlerContext.path = FontStore.Copy(iFile, data.policy, CopyPolicyFlags.NoModifiedAt, data.content);
		}
		protected override void Execute(DeployContext context, Action action, Data data, ContextData handlerContext, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext) {
			// Installation runs only when PreExecute recorded a path; a null path skips it.
			if (handlerContext.path != null)
				Font.Install(handlerContext.path);
		}

		public class Data {
			public string content;
			public CopyPolicy policy = CopyPolicy.Newer;
		}

		public class ContextData : HandlerContext {
			public string path;
		}
	}
}
