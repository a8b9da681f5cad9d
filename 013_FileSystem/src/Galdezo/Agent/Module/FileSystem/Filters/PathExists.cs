/*
 * Filter that answers true when VfsEntry.Open returns an entry for the variable-expanded path, and
 * false otherwise.
 */
using System.Collections.Generic;
using Galdezo.Agent.Shared;
using Galdezo.Vfs;

namespace Galdezo.Agent.Module.FileSystem.Filters;

public sealed class PathExists : FilterHandler<PathExists.Data>
{
    public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
    {
        yield return new FilterContextHandler(
            context.Filter.Context,
            static context =>
            {
                // Any exception, such as from parsing the path or opening the entry, becomes
                // false, so this callback never throws.
                try
                {
                    return VfsEntry.Open(context.Variables.Parse(context, context.Data.Path)) != null;
                } catch
                {
                    return false;
                }
            }
        );
    }

    /// <summary>
    /// Determines whether a path exists or not.
    /// </summary>
    public sealed class Data : ContextData
    {
        /// <summary>
        /// Gets the path.
        /// </summary>
        public string Path { get; init; }
    }
}
