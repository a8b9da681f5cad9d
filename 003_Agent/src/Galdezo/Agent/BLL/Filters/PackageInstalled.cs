/*
 * For device context, it looks up the package by the GUID in the filter data and compares its
 * install snapshot with the snapshot for the current stage. A missing package yields the string
 * "False".
 */
using System;
using Galdezo.Agent.Shared;
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace Galdezo.Agent.BLL.Filters
{
	public sealed class PackageInstalled : FilterHandler<PackageInstalled.Data>
	{
		public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
		{
			yield return new FilterContextHandler(FilterContext.Device, _ =>
			{
				var package = (_.Environment as EnvironmentContextToken).Zone.PackageSet.Get(_.Data.Value);
				if (package == null)
				{
					return false.ToString();
				}
				var installedPackageVersion = package.Snapshots.GetInstallSnapshot(_, true);
				// With "current", the filter value is returned only when both snapshots exist and
				// their versions are equal. Any other value returns the install version text, or
				// empty if there is none.
				if (_.Filter.Value.Equals("current", StringComparison.OrdinalIgnoreCase))
				{
					var versionOnline = package.Snapshots.FindSnapshotForStage(_, _.Stage);
					if (versionOnline == null || installedPackageVersion == null || installedPackageVersion.Version != versionOnline.Version)
					{
						return "";
					}
					return _.Filter.Value;
				}
				return installedPackageVersion != null ? installedPackageVersion.Version.ToString() : "";
			});
		}

		public sealed class Data : ContextData
		{
			public Guid Value { get; set; }
		}
	}
}
