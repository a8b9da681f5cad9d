/*
 * Filter that reports the size in bytes of a file after expanding variables in its path, or null
 * when no file exists there.
 */
using System.Collections.Generic;
using Galdezo.Agent.Shared;
using Galdezo.Vfs;

namespace Galdezo.Agent.Module.FileSystem.Filters;

public sealed class FileSize : FilterHandler<FileSize.Data>
{
    public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
    {
        yield return new FilterContextHandler(
            context.Filter.Context,
            static context =>
            {
                var entry = VfsFile.Open(context.Variables.Parse(context, context.Data.Path));
                // A missing file yields null rather than zero, so an empty file and an absent one
                // stay distinguishable.
                if (!entry.Exists)
                    return null;
                return entry.Size;
            }
        );
    }

    /// <summary>
    /// Gets the size, in bytes, of the path.
    /// </summary>
    public sealed class Data : ContextData
    {
        /// <summary>
        /// Gets the path.
        /// </summary>
        public string Path { get; init; }
    }
}
