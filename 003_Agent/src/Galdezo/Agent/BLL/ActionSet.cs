/*
 * Wraps a stored action set together with its owning package snapshot and builds one business
 * Action for each stored action, in stored order. It then drives those actions for four jobs:
 * gathering snapshots, enumerating content, resolving an execute mode, and executing. The set's
 * own filter gates each of these jobs. Execute walks the actions in order and asks the package's
 * ActionStates whether to skip or block each one. Failures are turned into AgentExceptions whose
 * ResumeAction decides whether execution continues, rethrows, or marks the run for revert.
 * ToDataModel converts the server API shape into the stored model.
 */
using Galdezo.Agent.DAL;
using Galdezo.Agent.Shared;
using Galdezo.Common;
using Galdezo.Logger;
using System.Collections.Generic;
using ContentRef = Galdezo.Agent.Shared.ContentRef;

namespace Galdezo.Agent.BLL
{
    public sealed class ActionSet
    {
		private readonly Galdezo.Agent.DAL.ActionSet _actionSet;
		private readonly PackageSnapshot _parent;
		private readonly EntityFilter _filters;
		/// <summary>
		/// Holds the actions in the order the stored set lists them; Execute, EnumerateContent and
		/// ApplyToSnapshots all rely on that order.
		/// </summary>
		private readonly List<Action> _actions = new List<Action>(16);

		public System.Guid ID => _actionSet.ID;
		public string Name => _actionSet.Name;
		/// <summary>
		/// The version is taken from the parent snapshot, not from the stored set.
		/// </summary>
		public int Version => _parent.Version;
		public string Collection => _actionSet.Collection;
		public bool SingleAction => _actionSet.SingleAction;
		public bool IgnoreErrors => _actionSet.IgnoreErrors;

		public ActionSetType Type => (ActionSetType)_actionSet.Type;
		public ActionSetFrequency Frequency => (ActionSetFrequency)_actionSet.Frequency;
		public EntityFilter Filters => _filters;
		public bool IsEmpty => _actions.Count == 0;
		public PackageSnapshot Parent => _parent;

		internal ActionSet(PackageSnapshot parent, Galdezo.Agent.DAL.ActionSet actionSet)
		{
			_parent = parent;
			_actionSet = actionSet;
			_filters = new EntityFilter(actionSet.Filters);
			foreach (var action in actionSet.Actions)
				_actions.Add(new Action(this, action));
		}
		
		/// <summary>
		/// A useMatch of false is switched to true when this set's filter predicts NoMatch, and the
		/// result is passed to the filter and to every action. The dictionary is passed by ref so
		/// the filter and each action may replace or extend it.
		/// </summary>
		internal void ApplyToSnapshots(ref Dictionary<System.Guid, PackageSnapshot> packages, ExecuteContext context, ExecuteContextStage contextStage, bool useMatch)
		{
			if (!useMatch)
				useMatch = _filters.Predict(context) == FilterPredictResult.NoMatch;
			_filters.ApplySnapshots(ref packages, context, contextStage, useMatch);

			foreach (var action in _actions)
				action.AddSnapshots(ref packages, context, contextStage, useMatch);
		}

		/// <summary>
		/// The iterator is lazy, so nothing is evaluated until enumeration. It yields the filter's
		/// content first, then each action's content in list order.
		/// </summary>
		internal IEnumerable<ContentRef> EnumerateContent(ExecuteContext context, bool useMatch, bool useResults)
		{
			if (!useMatch)
				useMatch = _filters.Predict(context) == FilterPredictResult.NoMatch;

			foreach (var item in _filters.EnumerateContent(context, useMatch, useResults))
				yield return item;

			foreach (var action in _actions)
				foreach (var item in action.GetContentRefs(context, useMatch, useResults))
					yield return item;
		}
        #region IsRequired

        /// <summary>
        /// Mode None never changes anything, and an unset mode simply takes the compare value.
        /// Detect keeps the smaller mode: Always yields to anything, and PerUserPerDevice with
        /// PerDevice becomes PerDevice. Otherwise the bigger mode wins: PerDevice yields to
        /// anything, and PerUserPerDevice with Always becomes Always. Example: detect with
        /// PerUserPerDevice and Always stays PerUserPerDevice, while non-detect with PerDevice and
        /// PerUserPerDevice becomes PerUserPerDevice.
        /// </summary>
        internal static void MergeExecuteMode(ref PackageSnapshotExecuteMode mode, PackageSnapshotExecuteMode compare, bool isDetect)
        {
            if (compare == PackageSnapshotExecuteMode.None)
                return;
            if (mode == PackageSnapshotExecuteMode.None)
            {
                mode = compare;
                return;
            }

            if (isDetect)
            {
                // Smallest
                if (mode == PackageSnapshotExecuteMode.Always)
                {
                    mode = compare;
                    return;
                }
                if (mode == PackageSnapshotExecuteMode.PerUserPerDevice && compare == PackageSnapshotExecuteMode.PerDevice)
                    mode = PackageSnapshotExecuteMode.PerDevice;
            }
            else
            {
                // Biggest
                if (mode == PackageSnapshotExecuteMode.PerDevice)
                {
                    mode = compare;
                    return;
                }
                if (mode == PackageSnapshotExecuteMode.PerUserPerDevice && compare == PackageSnapshotExecuteMode.Always)
                    mode = PackageSnapshotExecuteMode.Always;
            }
        }

        /// <summary>
        /// Without results, the set's Frequency is returned as is. With results, the action modes
        /// are merged one by one. If every action yields None, the result is None and Frequency is
        /// never merged in.
        /// </summary>
        internal PackageSnapshotExecuteMode ResolveExecuteMode(ExecuteContext context, bool useMatch, bool useResults, bool isDetect)
        {
            if (useMatch && _filters.Predict(context) == FilterPredictResult.NoMatch)
                return PackageSnapshotExecuteMode.None;
            if (!useResults)
                return (PackageSnapshotExecuteMode)Frequency;
            var mode = PackageSnapshotExecuteMode.None;
            foreach (var action in _actions)
            {
                var actionMode = action.GetSnapshotExecuteMode(context, useMatch);
                MergeExecuteMode(ref mode, actionMode, isDetect);
            }
			// We have some actions that need to be run, assign the set mode
            if (mode != PackageSnapshotExecuteMode.None)
                MergeExecuteMode(ref mode, (PackageSnapshotExecuteMode)Frequency, isDetect);
			return mode;
        }
		#endregion

		/// <summary>
		/// Set types not listed here map to the default error code.
		/// </summary>
		private AgentErrorCode GetErrorCode()
		{
			return Type switch
			{

				ActionSetType.Distribute => AgentErrorCode.FailedToDistribute,
				ActionSetType.Install => AgentErrorCode.FailedToInstall,
				ActionSetType.Launch => AgentErrorCode.FailedToLaunch,
				ActionSetType.Repair => AgentErrorCode.FailedToRepair,
				ActionSetType.Uninstall => AgentErrorCode.FailedToUninstall,
				_ => default
			};
		}

		/// <summary>
		/// Returns a count of actions that ran, that failed, or that were skipped under detect.
		/// Blocked actions and filtered-out actions are not counted.
		/// </summary>
		internal int Execute(ExecuteContext context, bool isError, bool isDetect)
		{
			var package = _parent.Find<Package>();
			// A set whose filter does not match still runs the loop, so ResolveActionExecute and
			// the isError check happen for each action, but no action executes.
			var skipFilter = !Filters.Matches(context);
			if (skipFilter)
				LogManager.Write(LogLevel.Verbose, $"[Skip:Filter] ActionSet: {Name}/{ID}/{Type}");
			else
				LogManager.Write(LogLevel.Verbose, $"[Execute] ActionSet: {Name}/{ID}/{Type}");

			// Works in a child context whose progress is a span of the caller's progress, with the
			// total set to the number of actions.
			context = new ExecuteContext(context, context.Progress.Span());
			context.Progress.Total = _actions.Count;
			context.Progress.Action = $"Task: {(Name ?? Type.ToString())}";

			var result = 0;
			foreach (var action in _actions)
			{
				// Check if we should run or skip this action
				var skipSpecial = package.ActionStates.ResolveActionExecute(context, action, isDetect);

				// The check runs after state resolution on each pass. A SkipActionSets error
				// caught on one action therefore makes the next pass throw with SkipActionSet. A
				// caller passing isError true makes the first pass throw.
				if (isError)
					throw new AgentException(GetErrorCode(), "Reverting prior actions.") { ResumeAction = ResumeAction.SkipActionSet };

				if (!skipFilter)
				{
					if (!context.Force)
					{
						// The non-short-circuit & gives the same result as && here. Force bypasses
						// both the skip and the block.
						if (skipSpecial == PackageStateExecute.Skip & isDetect)
						{
							result++;
							continue;
						}
						else if (skipSpecial == PackageStateExecute.Blocked)
						{
							LogManager.Write(LogLevel.Verbose, $"[Skip:Always] Action: {action.Name}/{action.ID}/{action.Type}/{action.Context}");
							continue;
						}
					}

					try
					{
						if (!action.Filters.Matches(context))
						{
							LogManager.Write(LogLevel.Verbose, $"[Skip:Filter] Action: {action.Name}/{action.ID}/{action.Type}/{action.Context}");
							continue;
						}

						context.Progress.Action = $"Step: {action.Name}";
						action.Execute(context);
						result++;

						// Only a successful action stops a single-action set; an ignored failure
						// lets the loop go on.
						if (SingleAction)
							break;
					}
					catch (System.Exception ex)
					{
						// Failures count toward the result even when they are ignored.
						result++;
						// Determin what we need to do with this error
						var exit = true;
						// Continue swallows the error silently. SkipActionSet rethrows the
						// original exception. SkipActionSets swallows the error and marks the run
						// for revert. Any other non-default ResumeAction is wrapped with this
						// set's error code while keeping its ResumeAction. The default value falls
						// through to the IgnoreErrors check.
						if (ex is AgentException ae)
						{
							if (ae.ResumeAction == ResumeAction.Continue)
								exit = false;
							else if (ae.ResumeAction == ResumeAction.SkipActionSet)
							{
								LogManager.Write(LogLevel.Verbose, "Halting rest of execution AgentException.ResumeAction = Revert");
								throw;
							}
							else if (ae.ResumeAction == ResumeAction.SkipActionSets)
							{
								LogManager.Write(LogLevel.Verbose, "Halting rest of execution AgentException.ResumeAction = Revert");
								exit = false;
								isError = true; // Hit an error, need to revert
							}
							else if (ae.ResumeAction != default)
							{
								LogManager.Write(LogLevel.Warning, $"[Fail] Caught action {action.Name} failure with AgentException.ResumeAction = {ae.ResumeAction} Message: {ae.Message}");
								var code = GetErrorCode();
								throw new AgentException(code, $"[Fail] Action: {action.Name}/{action.ID}/{action.Type}/{action.Context}\nCondition: {ex.Message}", ex) { ResumeAction = ae.ResumeAction };
							}
						}
						if (exit)
						{
							// Either the set-level or the action-level IgnoreErrors flag
							// downgrades the failure to a warning.
							if (!IgnoreErrors && !action.IgnoreErrors)
							{
								LogManager.Write(LogLevel.Error, $"[Fail] Action: {action.Name}/{action.ID}/{action.Type}/{action.Context}", ex);
								var code = GetErrorCode();
								throw new AgentException(code, $"[Fail] Action: {action.Name}/{action.ID}/{action.Type}/{action.Context}\nCondition: {ex.Message}", ex);
							}
							else
								LogManager.Write(LogLevel.Warning, $"[Fail] Action: {action.Name}/{action.ID}/{action.Type}/{action.Context}", ex);
						}
					}
					// Reached only by executed actions and swallowed failures; every continue path
					// skips the increment.
					context.Progress.Increment();
				}
			}
			context.Progress.Complete();
			
			if(!skipFilter)
				LogManager.Write(LogLevel.Verbose, $"[Complete:Filter] ActionSet: {Name}/{ID}/{Type}");

			// Covers a SkipActionSets error on the last action, or an empty set called with
			// isError true. It signals the caller to skip the remaining sets.
			if (isError)
			{
				LogManager.Write(LogLevel.Verbose, "Skipping last ActionSet because we hit an error while executing them.");
				throw new AgentException(GetErrorCode(), "Reverting prior actions.") { ResumeAction = ResumeAction.SkipActionSets };
			}
			return result;
		}

		/// <summary>
		/// Type and Frequency are copied raw; the enum casts happen in the properties. Filters,
		/// actions and attributes are converted in source order.
		/// </summary>
		internal static DAL.ActionSet ToDataModel(API.ServerAgent.V1.ActionSet src)
		{
			var dest = new DAL.ActionSet() {
				ID = src.ID,
				Name = src.Name,
				Type = src.Type,
				Collection = src.Collection,
                Frequency = src.Frequency,
                IgnoreErrors = src.IgnoreErrors,
				SingleAction = src.SingleAction,
			};
            dest.Filters = EntityFilter.ToDalFilters(src.Filters);
			foreach (var action in src.Actions)
				dest.Actions.Add(Action.FromServerAction(action));
			foreach (var attribute in src.Attributes)
				dest.Attributes.Add(BLL.Attribute.ToDataAttribute(attribute));
			return dest;
        }
	}
}
