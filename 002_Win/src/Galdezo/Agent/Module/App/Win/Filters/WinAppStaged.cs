/*
 * Filter that yields one handler, which is true when PackageDeployer.GetInstalledVersion, the call
 * without ForUser, returns a non-null version for the variable-expanded Identity.
 */
using Galdezo.Agent.Shared;
using Galdezo.WindowsApp;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace Galdezo.Agent.Module.App.Win.Filters;

[SupportedOSPlatform("windows10.0.17763.0")]
public sealed class WinAppStaged : FilterHandler<WinAppStaged.Data>
{
	public sealed class Data : ContextData
	{
		public required string Identity { get; init; }
	}

	public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
	{
		// Variables are parsed inside the lambda, so each run uses the values in the context that
		// run receives.
		yield return new(context.Filter.Context, static context => PackageDeployer.GetInstalledVersion(new Identity(context.Variables.Parse(context, context.Data.Identity))) is not null);
	}
}
