/*
 * Answers whether a package, looked up by the GUID in the filter data, has a snapshot whose own
 * filters match the current context. The filter value picks the snapshot: "previous", "pending"
 * and "best" return that word on a match, and any other value returns the stage snapshot's version
 * text. Prediction and real evaluation share one path, and a boolean decides whether snapshot
 * filters are predicted or fully matched. Entering and exiting the package on the environment's
 * execution stack stops circular package chains.
 */
using System;
using Galdezo.Agent.Shared;
using Galdezo.Logger;
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace Galdezo.Agent.BLL.Filters
{
	public sealed class PackageAvailable : FilterHandler<PackageAvailable.Data>
	{
		public override bool Predictable => true;

		/// <summary>
		/// A null snapshot gives false with nothing predicted. When predictMatch is false, the
		/// snapshot filters are fully matched and predictResult stays false. Otherwise
		/// predictResult is true whenever Predict returns anything but NotPredictable.
		/// </summary>
		private static bool GetPredictedAvailableResult(FilterExecuteContext context, PackageSnapshot package, bool predictMatch, out bool predictResult)
		{
			predictResult = false;
			if (package == null)
			{
				return false;
			}
			if ( !predictMatch )
			{
				return package.Filters.Matches(context);
			}

			var match = package.Filters.Predict(context);
			predictResult = match != FilterPredictResult.NotPredictable;
			return match == FilterPredictResult.Match;
		}

		private static string GetResult(FilterExecuteContext context, bool predict, out bool predictResult)
		{
			predictResult = false;
			var package = (context.Environment as EnvironmentContextToken).Zone.PackageSet.Get(context.Data.Value);
			if (package == null)
			{
				return "";
			}
			if (package.Enabled == false)
			{
				// Just ignore this package
				predictResult = true;
				return "";
			}
			// A failed enter means the package is already on the stack. The warning is written
			// only on real evaluation, and the empty result counts as predicted.
			if (EnvironmentContextToken.TryEnterExecute(context, package.ID) == false)
			{
				if (predict == false)
				{
					LogManager.Write(LogLevel.Warning, $"Circular symlink-package link detected, won't follow package swap {package.ID} on stack.");
				}
				predictResult = true;
				return "";
			}
			// The finally block runs the exit on every return and exception after a successful
			// enter.
			try
			{
				if (context.Filter.Value.Equals("previous", StringComparison.OrdinalIgnoreCase))
				{
					return GetPredictedAvailableResult(context, package.Snapshots.FindSnapshotForStage(context, context.Stage), predict, out predictResult)
						? context.Filter.Value
						: "";
				}

				if (context.Filter.Value.Equals("pending", StringComparison.OrdinalIgnoreCase))
				{
					// "pending" and "best" pass false, so even during prediction they fully match
					// and report themselves as not predictable.
					return GetPredictedAvailableResult(context, package.Snapshots.GetDistributedSnapshot(context), false, out predictResult)
						? context.Filter.Value
						: "";
				}

				if (context.Filter.Value.Equals("best", StringComparison.OrdinalIgnoreCase))
				{
					return GetPredictedAvailableResult(context, package.Snapshots.GetInstallSnapshot(context, true), false, out predictResult)
						? context.Filter.Value
						: "";
				}

				// Any other filter value uses the stage snapshot and returns its version text on a
				// match, not the filter value.
				var version = package.Snapshots.FindSnapshotForStage(context, context.Stage);
				return GetPredictedAvailableResult(context, version, predict, out predictResult) ? version.Version.ToString() : "";
			}
			finally
			{
				EnvironmentContextToken.ExitExecute(context, context.Data.Value);
			}
		}

		public override Galdezo.Agent.Shared.FilterPredictResult Predict(Galdezo.Agent.Shared.FilterExecuteContext context)
		{
			var result = GetResult(context as FilterExecuteContext, true, out var predict);
			return new Galdezo.Agent.Shared.FilterPredictResult(predict, result);
		}

		public sealed class Data : ContextData
		{
			public Guid Value { get; set; }
		}

		public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
		{
			// This is the device-context evaluation path, so the predict flag is false and its
			// output is discarded.
			yield return new FilterContextHandler(FilterContext.Device, _ => GetResult(_, false, out var _));
		}
	}
}
