/*
 * Filter that returns a file's version resource as a four-part System.Version, or null when the
 * file is missing or reading fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Galdezo.Agent.Shared;
using Galdezo.Vfs;

namespace Galdezo.Agent.Module.FileSystem.Filters;

public sealed class FileVersion : FilterHandler<FileVersion.Data>
{
    public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
    {
        yield return new FilterContextHandler(
            context.Filter.Context,
            static context =>
            {
                // Every exception, including from variable parsing or reading version info, is
                // swallowed and turned into null.
                try
                {
                    var entry = VfsFile.Open(context.Variables.Parse(context, context.Data.Path));
                    if (!entry.Exists) return null;

                    var version = FileVersionInfo.GetVersionInfo(entry.FullName);
                    if (version is null) return null;

                    // The global:: prefix selects the framework Version type rather than any other
                    // Version name in scope; for example parts 1, 2, 3 and 4 give 1.2.3.4.
                    return new global::System.Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart, version.FilePrivatePart);
                } catch
                {
                    return null;
                }
            }
        );
    }

    /// <summary>
    /// Gets the version information from executable or resource files.
    /// </summary>
    public sealed class Data : ContextData
    {
        /// <summary>
        /// Gets the path.
        /// </summary>
        public string Path { get; init; }
    }
}
