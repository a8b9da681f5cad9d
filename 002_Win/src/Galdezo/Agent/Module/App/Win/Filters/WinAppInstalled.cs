/*
 * Filter that yields one handler, which is true when PackageDeployer.GetInstalledVersionForUser
 * returns a non-null version for the package Identity after variables in it are expanded.
 */
using Galdezo.Agent.Shared;
using Galdezo.WindowsApp;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace Galdezo.Agent.Module.App.Win.Filters;

[SupportedOSPlatform("windows10.0.17763.0")]
public sealed class WinAppInstalled : FilterHandler<WinAppInstalled.Data>
{
	public sealed class Data : ContextData
	{
		public required string Identity { get; init; }
	}

	public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
	{
		// The lambda is static and captures nothing, so the Identity text is parsed from the
		// context it receives each time it runs.
		yield return new(context.Filter.Context, static context => PackageDeployer.GetInstalledVersionForUser(new Identity(context.Variables.Parse(context, context.Data.Identity))) is not null);
	}
}
