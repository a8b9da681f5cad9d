/*
 * Filter that yields one handler, whose result is the text form of the version
 * PackageDeployer.GetInstalledVersion returns for the variable-expanded Identity.
 */
using Galdezo.Agent.Shared;
using Galdezo.WindowsApp;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace Galdezo.Agent.Module.App.Win.Filters;

[SupportedOSPlatform("windows10.0.17763.0")]
public sealed class WinAppStagedVersion : FilterHandler<WinAppStagedVersion.Data>
{
	public sealed class Data : ContextData
	{
		public required string Identity { get; init; }
	}

	public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
	{
		// This makes the same call as WinAppStaged, but it returns the version text, or null when
		// there is none, in place of a boolean.
		yield return new(context.Filter.Context, static context => PackageDeployer.GetInstalledVersion(new Identity(context.Variables.Parse(context, context.Data.Identity)))?.ToString());
	}
}
