using System;
using System.Collections.Generic;
using System.IO;
using Galdezo.Logger;
using Galdezo.Server.Config;

namespace Galdezo.Server.BLL
{
	internal class LocalStorage : Storage
	{
		public override bool Available => Directory.Exists(Configuration.ContentPath);

		public LocalStorage()
		{
			LogManager.Write(LogLevel.Verbose, $"Storage opened in {Configuration.ContentPath}");
		}

		internal static string GetTempFilePath(Guid file)
		{
			return Path.Combine(Configuration.ContentPath, $"{file}.tmp");
		}

		internal static string GetFilePath(Guid file)
		{
			return Path.Combine(Configuration.ContentPath, $"{file}.dat");
		}

		/// <summary>
		/// Creates a temporary file in the storage and a stream to write its data.
		/// </summary>
		/// <param name="file">The GUID of the file to create. Overwrites if exists.</param>
		/// <returns>A stream to write file's data</returns>
		public override Stream CreateTempFile(Guid file)
		{
			return File.Open(GetTempFilePath(file), FileMode.Create, FileAccess.Write, FileShare.None);
		}

		/// <summary>
		/// Removes a temporary file in the storage if exists.
		/// </summary>
		/// <param name="file">The GUID of the file to remove.</param>
		/// <returns>True if was found and deleted. False if was not found</returns>
		public override bool RemoveTempFile(Guid file)
		{
			if (File.Exists(GetTempFilePath(file)))
			{
				File.Delete(GetTempFilePath(file));

				return true;
			}
			return false;
		}

		/// <summary>
		/// Checks if a temporary file exists
		/// </summary>
		/// <param name="file">The GUID of the file to check</param>
		/// <returns>True if the file exists</returns>
		public override bool TempFileExists(Guid file)
		{
			return File.Exists(GetTempFilePath(file));
		}

		/// <summary>
		/// Get a file's metadata
		/// </summary>
		/// <param name="file">The GUID of the file check</param>
		public override StorageFileInfo TempFileInfo(Guid file)
		{
			var info = new FileInfo(GetTempFilePath(file));

			return new StorageFileInfo(file, true, info.Exists, info.Length, info.LastWriteTimeUtc);
		}

		/// <summary>
		/// List all the temporary files in storage
		/// </summary>
		/// <returns>The files' metadata</returns>
		public override IEnumerable<StorageFileInfo> ListTempFiles()
		{
			foreach (var path in Directory.EnumerateFiles(Configuration.ContentPath, "*.tmp"))
				if (Guid.TryParse(Path.GetFileNameWithoutExtension(path), out Guid id))
					yield return TempFileInfo(id);
		}

		/// <summary>
		/// Moves a temporary file committing it to storage.
		/// </summary>
		/// <param name="file">The GUID of the temporary file to commit.</param>
		/// <param name="commitAs">The name to commit the file as; not used by local storage</param>
		/// <returns>True if the commit was successfull</returns>
		public override bool CommitTempFile(Guid file, string commitAs)
		{
			var tempPath = GetTempFilePath(file);

			if (File.Exists(tempPath))
			{
				var realPath = GetFilePath(file);

				if (File.Exists(realPath))
					File.Delete(realPath);

				File.Move(tempPath, realPath);

				return true;
			}
			return false;
		}

		/// <summary>
		/// Moves a temporary file with a new GUID committing it to storage.
		/// </summary>
		/// <param name="tempFile">The GUID of the temporary file to commit.</param>
		/// <param name="newFile">The new GUID of the file once committed</param>
		/// <param name="commitAs">The name to commit the file as; not used by local storage</param>
		/// <returns>True if the commit was successfull because file existed and could be moved</returns>
		public override bool CommitTempFileAs(Guid tempFile, Guid newFile, string commitAs)
		{
			var tempPath = GetTempFilePath(tempFile);

			if (File.Exists(tempPath))
			{
				var realPath = GetFilePath(newFile);

				if (File.Exists(realPath))
					File.Delete(realPath);

				File.Move(tempPath, realPath);

				return true;
			}
			return false;
		}

		/// <summary>
		/// Checks if a file exists
		/// </summary>
		/// <param name="file">The GUID of the file to check</param>
		/// <returns>True if the file exists</returns>
		public override bool FileExists(Guid file)
		{
			return File.Exists(GetFilePath(file));
		}

		/// <summary>
		/// Get a file's metadata
		/// </summary>
		/// <param name="file">The GUID of the file check</param>
		public override StorageFileInfo FileInfo(Guid file)
		{
			var info = new FileInfo(GetFilePath(file));

			return new StorageFileInfo(file, false, info.Exists, info.Length, info.LastWriteTimeUtc);
		}

		public override Stream ReadFile(Guid file)
		{
			return File.Open(GetFilePath(file), FileMode.Open, FileAccess.Read, FileShare.Read);
		}

		public override bool RemoveFile(Guid file)
		{
			if (File.Exists(GetFilePath(file)))
			{
				File.Delete(GetFilePath(file));

				return true;
			}
			return false;
		}

		public override IEnumerable<StorageFileInfo> ListFiles()
		{
			foreach (var path in Directory.EnumerateFiles(Configuration.ContentPath, "*.dat"))
				if (Guid.TryParse(Path.GetFileNameWithoutExtension(path), out Guid id))
					yield return FileInfo(id);
		}
	}
}
