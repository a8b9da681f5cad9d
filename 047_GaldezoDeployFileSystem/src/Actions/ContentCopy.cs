/*
 * Copies one stored content item to a destination file, resolving it by id when an id is given and
 * by name otherwise, and leaves the target untouched when the copy policy check reports the copy
 * can be skipped.
 */
using System;
using System.IO;

using Galdezo.Deploy.Storage;
using Galdezo.Vfs;

namespace Galdezo.Deploy.FileSystem.Actions {
	public class ContentCopy : ActionHandler<ContentCopy.Data> {
		protected override void Execute(DeployContext context, Action action, Data data, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext) {
			string iPath = null;
			if (data.contentId != null)
				iPath = Content(context, action, data.contentId.Value);
			else
				iPath = Content(context, action, data.content);

			if(iPath == null)
				throw new SystemException("No content could be resolved.");

			string path = variables.Parse(context, data.destination);

			// For named content, a destination ending in a slash or backslash gets the content
			// name appended, so "C:\Apps\" with content "app.exe" becomes "C:\Apps\app.exe".
			if (!String.IsNullOrEmpty(data.content)) {
				if (path.EndsWith("\\") || path.EndsWith("/"))
					path += data.content;
			}

			FileInfo iFile = new FileInfo(iPath);
			FileInfo file = new FileInfo(path);

			if (data.policy != CopyPolicy.Always && !Directory.Exists(file.DirectoryName))
				Directory.CreateDirectory(file.DirectoryName);

			if (CopyPolicyHelper.Check(iFile, file, data.policy))
				return;

			// A read-only target is reset to normal attributes first, because CopyTo with
			// overwrite throws on a read-only file.
			if (file.Exists && file.Attributes.HasFlag(FileAttributes.ReadOnly))
				File.SetAttributes(file.FullName, FileAttributes.Normal);

			iFile.CopyTo(file.FullName, true);

			return;
		}

		public class Data {
			public string content;
			public Guid? contentId;

			public string destination;

			public CopyPolicy policy;
		}
	}
}
