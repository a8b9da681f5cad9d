/*
 * Filter that reports an installed Mac app's version string, choosing between MacApp's
 * full-version and short-version lookups according to UseShortVersion.
 */
using System.Runtime.Versioning;

using Galdezo.Agent.Shared;


namespace Galdezo.Agent.Module.App.Mac.Filters;


[SupportedOSPlatform("osx")]
public sealed class MacAppInstalledVersion : FilterHandler<MacAppInstalledVersion.Data>
{
    public sealed class Data : ContextData
    {
        public string Identity
        {
            get;
            init;
        } = null!;

        public bool UseShortVersion
        {
            get;
            init;
        }
    }


    public override IEnumerable<FilterHandler<Data>.FilterContextHandler> Create(FilterExecuteContext context)
    {
        yield return new FilterContextHandler(context.Filter.Context, _ =>
        {
            // The .InstallPath variable is read only in user and elevated-user filter contexts;
            // otherwise null is passed as the install path.
            string? installPath = context.Filter.Context == FilterContext.User || context.Filter.Context == FilterContext.ElevatedUser ? context.Variables.Get(".InstallPath", false) : null;

            // The identity is expanded through the variables first, and a missing version becomes
            // an empty string rather than null.
            return context.Data.UseShortVersion switch
            {
                false => MacApp.GetAppVersion(context.Variables.Parse(context, context.Data.Identity, true), installPath) ?? "",
                true => MacApp.GetAppShortVersion(context.Variables.Parse(context, context.Data.Identity, true), installPath) ?? ""
            };
        });
    }
}
