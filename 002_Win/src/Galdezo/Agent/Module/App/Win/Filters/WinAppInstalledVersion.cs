/*
 * Filter that yields one handler, whose result is the text form of the version
 * PackageDeployer.GetInstalledVersionForUser returns for the variable-expanded Identity.
 */
using Galdezo.Agent.Shared;
using Galdezo.WindowsApp;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace Galdezo.Agent.Module.App.Win.Filters;

[SupportedOSPlatform("windows10.0.17763.0")]
public sealed class WinAppInstalledVersion : FilterHandler<WinAppInstalledVersion.Data>
{
	public sealed class Data : ContextData
	{
		public required string Identity { get; init; }
	}

	public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
	{
		// The null-conditional ToString makes the result null, rather than an exception, when no
		// version is returned.
		yield return new(context.Filter.Context, static context => PackageDeployer.GetInstalledVersionForUser(new Identity(context.Variables.Parse(context, context.Data.Identity)))?.ToString());
	}
}
