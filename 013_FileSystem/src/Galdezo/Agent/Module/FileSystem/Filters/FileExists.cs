using System.Runtime.InteropServices;
using Galdezo.Agent.Shared;
using Galdezo.Vfs;

namespace Galdezo.Agent.Module.FileSystem.Filters;

/// <summary>
/// Verify that specified path is a file
/// </summary>
public sealed class FileExists: FilterHandler<FileExists.Data>
{
	public sealed class Data : ContextData
	{
		public string Path { get; init; } = null!;
	}

	public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
	{
		yield return new(context.Filter.Context, _ =>
		{
			var path          = _.Variables.Parse(_, _.Data.Path, true);

			VfsEntry entry;
			if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) &&
			    (path.EndsWith(FileExtensions.Bundle) || path.EndsWith(FileExtensions.Application)))
			{
			// Special case on Mac, it should be sufficient to check whether bundle exists in container
				entry = VfsEntry.Open(path, null);
			}
			else
				entry = VfsFile.Open(path, null);
			
			return entry.Exists;
		});
	}
}
