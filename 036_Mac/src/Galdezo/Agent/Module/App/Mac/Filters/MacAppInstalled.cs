/*
 * Filter that reports whether an app named by the filter data is installed: Create yields one
 * handler bound to the filter's context, and each run calls IsInstalled. That method expands
 * variables in Identity, looks the app up through MacApp.FindApp, under a device root when one
 * applies, and needs the returned directory to exist.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;
using Galdezo.Agent.Shared;
using Galdezo.Vfs;
using static Galdezo.Agent.Shared.FilterHandler<Galdezo.Agent.Module.App.Mac.Filters.MacAppInstalled.Data>;

namespace Galdezo.Agent.Module.App.Mac.Filters
{
    [SupportedOSPlatform("osx")]
    public sealed class MacAppInstalled : FilterHandler<MacAppInstalled.Data>
    {
        public sealed class Data : ContextData
        {
            private readonly string identity;

            public string Identity { get => identity; init => identity = value; }
        }

        public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
        {
            yield return new FilterContextHandler(context.Filter.Context, executeContext => IsInstalled(executeContext));
        }

        private static bool IsInstalled(FilterExecuteContext context)
        {
            // The root variable is read only when the context is Device; in any other context
            // FindApp gets null.
            string? deviceRoot = (context.Filter.Context == FilterContext.Device || context.Filter.Context == FilterContext.Device)
                ? context.Variables.Get(StringDecoder.Decode("", 60699), false)
                : null;

            string? result = MacApp.FindApp(context.Variables.Parse(context, context.Data.Identity), deviceRoot);

            if (result == null)
            {
                return false;
            }

            // A non-null path still fails when no directory exists there.
            return VfsDirectory.Open(result).Exists;
        }
    }
}
