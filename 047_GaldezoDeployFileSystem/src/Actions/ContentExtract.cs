/*
 * Extracts a stored zip content item into a destination folder, applying the copy policy to each
 * entry separately and refusing any entry whose resolved path falls outside that folder.
 */
using System;
using System.IO;
using System.IO.Compression;

using Galdezo.Deploy.Storage;
using Galdezo.Vfs;

namespace Galdezo.Deploy.FileSystem.Actions {
	public class ContentExtract : ActionHandler<ContentExtract.Data> {
		protected override void Execute(DeployContext context, Action action, Data data, Credential credential, Progress progress, bool force, VariableSet variables, ExecuteContext executeContext) {
			string iPath = Content(context, action, data.content);

			if (iPath == null)
				throw new SystemException("No content could be resolved.");

			FileInfo iFile = new FileInfo(iPath);
			FileInfo file = new FileInfo(variables.Parse(context, data.destination));

			if (data.policy != CopyPolicy.Always && !Directory.Exists(file.FullName))
				Directory.CreateDirectory(file.FullName);

			// The root ends in a separator so the prefix test below cannot match a sibling folder:
			// for "C:\Out" the root is "C:\Out\", which "C:\Output\x" does not start with.
			string root = file.FullName;
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
				root += Path.DirectorySeparatorChar;

			using (ZipArchive iZipFile = ZipFile.OpenRead(iFile.FullName)) {
				foreach (ZipArchiveEntry iEntry in iZipFile.Entries) {
					FileInfo iEntryDest = new FileInfo(Path.Combine(file.FullName, iEntry.FullName));

					// FileInfo normalizes ".." segments, so an entry like "..\a.dll" resolves
					// outside the root and aborts the extraction with InvalidDataException;
					// entries extracted before it stay on disk.
					if (!iEntryDest.FullName.StartsWith(root, StringComparison.OrdinalIgnoreCase))
						throw new InvalidDataException("Archive entry '" + iEntry.FullName + "' lies outside the destination folder.");

					if (CopyPolicyHelper.Check(iEntry, iEntryDest, data.policy))
						continue;

					Directory.CreateDirectory(iEntryDest.DirectoryName);

					// Entries with an empty Name are directory entries; only their folder is
					// created above and nothing is extracted.
					if (!String.IsNullOrEmpty(iEntry.Name)) {
						if (iEntryDest.Exists && iEntryDest.Attributes.HasFlag(FileAttributes.ReadOnly))
							File.SetAttributes(iEntryDest.FullName, FileAttributes.Normal);

						iEntry.ExtractToFile(iEntryDest.FullName, true);
					}
				}
			}
		}

		public class Data {
			public string content;

			public string destination;

			public CopyPolicy policy;
		}
	}
}
