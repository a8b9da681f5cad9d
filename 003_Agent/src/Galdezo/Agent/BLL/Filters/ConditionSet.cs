/*
 * Resolves a value from the package whose ID is stored in the filter data. It looks the package up
 * in the environment's zone and brackets the work with an enter/exit execute pair. It then tests
 * the package's snapshot for the current stage against that snapshot's own filters. A match yields
 * either the filter's own value or the snapshot version, and anything else yields an empty string.
 * GetValue serves both the live handler built in Create and Predict, which also reports whether
 * the outcome is known in advance.
 */
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.BLL.Filters;

public sealed class ConditionSet : Galdezo.Agent.Shared.FilterHandler<ConditionSet.Data>
{
	public sealed class Data : Galdezo.Agent.Shared.ContextData
	{
		public System.Guid Value { get; set; }
	}

	public override bool Predictable => true;

	private static bool MatchesSnapshot(Galdezo.Agent.Shared.FilterHandler<ConditionSet.Data, Galdezo.Agent.Shared.ContextState>.FilterExecuteContext context, PackageSnapshot snapshot, bool predict, out bool predictable)
	{
		// Starts as not predictable, so a null snapshot gives an unknown prediction rather than a
		// definite miss.
		predictable = false;
		if (snapshot == null)
		{
			return false;
		}
		if (!predict)
		{
			return snapshot.Filters.Matches(context);
		}
		FilterPredictResult result = snapshot.Filters.Predict(context);
		// A default result counts as unpredictable; any other result, match or not, makes the
		// outcome known.
		predictable = result != default(FilterPredictResult);
		return result == FilterPredictResult.Match;
	}

	private static string GetValue(Galdezo.Agent.Shared.FilterHandler<ConditionSet.Data, Galdezo.Agent.Shared.ContextState>.FilterExecuteContext context, bool predict, out bool predictable)
	{
		predictable = false;
		Package package = (context.Environment as EnvironmentContextToken).Zone.PackageSet?.Get(context.Data.Value);
		if (package == null)
		{
			return "";
		}
		if (!package.Enabled)
		{
			// A disabled package always gives an empty value, so the outcome is known without
			// evaluating filters.
			predictable = true;
			return "";
		}
		// When entry is refused the value is empty and counted as known; the warning is written
		// only during real execution, not prediction.
		if (!EnvironmentContextToken.TryEnterExecute(context, package.ID))
		{
			if (!predict)
			{
				Galdezo.Logger.LogManager.Write(Galdezo.Logger.LogLevel.Warning, $"{StringDecoder.DecodeString("", 62518)}{package.ID}{StringDecoder.DecodeString("", 59416)}");
			}
			predictable = true;
			return "";
		}
		string value;
		// The finally block runs the exit after a successful enter even if snapshot lookup or
		// matching throws.
		try
		{
			if (context.Filter.Value.Equals(StringDecoder.DecodeString("", 59198), System.StringComparison.OrdinalIgnoreCase))
			{
				value = MatchesSnapshot(context, package.Snapshots.FindSnapshotForStage(context, context.Stage), predict, out predictable) ? context.Filter.Value : "";
			}
			else
			{
				PackageSnapshot snapshot = package.Snapshots.FindSnapshotForStage(context, context.Stage);
				value = MatchesSnapshot(context, snapshot, predict, out predictable) ? snapshot.Version.ToString() : "";
			}
		}
		finally
		{
			EnvironmentContextToken.ExitExecute(context, context.Data.Value);
		}
		return value;
	}

	public override Galdezo.Agent.Shared.FilterPredictResult Predict(Galdezo.Agent.Shared.FilterExecuteContext context)
	{
		string value = GetValue(context as Galdezo.Agent.Shared.FilterHandler<ConditionSet.Data, Galdezo.Agent.Shared.ContextState>.FilterExecuteContext, true, out var predictable);
		return new Galdezo.Agent.Shared.FilterPredictResult(predictable, value);
	}

	public override System.Collections.Generic.IEnumerable<Galdezo.Agent.Shared.FilterHandler<ConditionSet.Data, Galdezo.Agent.Shared.ContextState>.FilterContextHandler> Create(FilterExecuteContext context)
	{
		yield return new Galdezo.Agent.Shared.FilterHandler<ConditionSet.Data, Galdezo.Agent.Shared.ContextState>.FilterContextHandler(
			default,
			(Galdezo.Agent.Shared.FilterHandler<ConditionSet.Data, Galdezo.Agent.Shared.ContextState>.FilterExecuteContext it) => ConditionSet.GetValue(it, false, out _)
		);
	}
}
