/*
 * Reports the free bytes on the drive holding a directory: the path is expanded through variables
 * and opened, and null is returned when the directory does not exist.
 */
using System.IO;
using Galdezo.Agent.Shared;
using Galdezo.Vfs;

namespace Galdezo.Agent.Module.FileSystem.Filters;

/// <summary>
/// Determine the available free space of the drive holding the specified directory
/// </summary>
public sealed class DiskFreeSpace : FilterHandler<DiskFreeSpace.Data>
{
	public sealed class Data : ContextData
	{
		public string Path { get; init; } = null!;
	}

	public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
	{
		yield return new FilterContextHandler(context.Filter.Context, _ =>
		{
			var directory = VfsDirectory.Open(_.Variables.Parse(_, _.Data.Path, true), null);
			
			if (!directory.Exists)
				return null;
			
			var fullPath = directory.FullName;
			// The added separator lets a root name like "C:\" match a path that is the root
			// itself.
			if (!fullPath.EndsWith(Path.DirectorySeparatorChar))
				fullPath += Path.DirectorySeparatorChar;

			var drive = string.Empty;
			long freeBytesAvailable = 0;
			foreach (var info in DriveInfo.GetDrives()) 
			{ 
				// Keeps the longest matching drive name, so a nested mount beats the root; no
				// match returns 0.
				if (drive.Length <= info.Name.Length && fullPath.StartsWith(info.Name, StringComparison.OrdinalIgnoreCase)) 
				{ 
					drive = info.Name;
					freeBytesAvailable = info.AvailableFreeSpace;
				} 
			}
			
			return freeBytesAvailable;
		});
	}
}
