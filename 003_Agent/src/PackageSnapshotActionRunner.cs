/*
 * Gathers the stored action-set records of one action type for a package snapshot, wraps them as
 * business-layer action sets, and derives from them how that type should run. ResolveExecuteModes
 * has to run before Execute, because Execute reads the execute and force modes it sets; until then
 * both stay None and Execute only records the type as up to date. Execute runs the matching action
 * sets under an optional per-package lock, advances progress, maps resume directives carried by
 * AgentException to skip, continue or rethrow, records the outcome in the package's action states
 * and publishes a success or failure event.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Galdezo.Agent.BLL;
using Galdezo.Agent.Shared;
using Galdezo.Logger;
using BLL = Galdezo.Agent.BLL;
using DAL = Galdezo.Agent.DAL;

internal sealed class PackageSnapshotActionRunner
{
	private readonly PackageSnapshot snapshot;

	private readonly ActionSetType type;

	/// <summary>
	/// Holds only the records whose Type equals this runner's type, filled once by the constructor.
	/// </summary>
	private readonly List<DAL.ActionSet> actionSetRecords = new List<DAL.ActionSet>();

	/// <summary>
	/// Built once from actionSetRecords in the same order; every later method iterates this list.
	/// </summary>
	private List<BLL.ActionSet> actionSets;

	private PackageSnapshotExecuteMode executeMode = PackageSnapshotExecuteMode.None;

	/// <summary>
	/// Execute runs action sets only when this is not None; otherwise it just marks the type
	/// executed.
	/// </summary>
	private PackageSnapshotExecuteMode forceMode = PackageSnapshotExecuteMode.None;

	internal ActionSetType Kind => type;

	internal PackageSnapshotExecuteMode ExecuteMode => executeMode;

	internal PackageSnapshotExecuteMode ForceMode => forceMode;

	internal PackageSnapshotActionRunner(PackageSnapshot snapshot, ActionSetType type, ICollection<DAL.ActionSet> records)
	{
		this.snapshot = snapshot;
		this.type = type;
		foreach (DAL.ActionSet record in records)
		{
			if (record.Type == (int)type)
			{
				actionSetRecords.Add(record);
			}
		}
		// Has to follow the filtering loop, since it wraps exactly the records kept there.
		BuildActionSets();
	}

	private void BuildActionSets()
	{
		List<BLL.ActionSet> sets = new List<BLL.ActionSet>(actionSetRecords.Count);
		foreach (DAL.ActionSet record in actionSetRecords)
		{
			sets.Add(new BLL.ActionSet(snapshot, record));
		}
		actionSets = sets;
	}

	internal void ResolveExecuteModes(ExecuteContext context)
	{
		// The first pass sets all three flags and the second clears validate and strict, so the
		// two modes can differ for the same action sets.
		executeMode = ComputeExecuteMode(context, true, true, true);
		forceMode = ComputeExecuteMode(context, true, false, false);
		if (type == ActionSetType.Repair)
		{
			// For Repair, ForceInstall can come from the empty-list fallback in
			// ComputeExecuteMode; if the snapshot is neither distributable nor installable, both
			// modes are cleared so nothing runs.
			if (forceMode == PackageSnapshotExecuteMode.ForceInstall && snapshot.Distributable == PackageSnapshotExecuteMode.None && snapshot.Installable == PackageSnapshotExecuteMode.None)
			{
				forceMode = (executeMode = PackageSnapshotExecuteMode.None);
			}
			else if (executeMode == PackageSnapshotExecuteMode.ForceInstall)
			{
				// Any other Repair result of ForceInstall is reported as Always in the execute
				// mode.
				executeMode = PackageSnapshotExecuteMode.Always;
			}
		}
		else if (type == ActionSetType.Uninstall)
		{
			// Uninstall discards the computed execute mode and takes the snapshot's Installable,
			// falling back to Distributable when Installable is zero or None; the force mode stays
			// as computed.
			executeMode = ((snapshot.Installable == 0 || snapshot.Installable == PackageSnapshotExecuteMode.None) ? snapshot.Distributable : snapshot.Installable);
		}
		else if (type == ActionSetType.Launch && executeMode != PackageSnapshotExecuteMode.None)
		{
			// Launch collapses any non-None execute mode to Always.
			executeMode = PackageSnapshotExecuteMode.Always;
		}
	}

	private PackageSnapshotExecuteMode ComputeExecuteMode(ExecuteContext context, bool includeAll, bool validate, bool strict)
	{
		int count = 0;
		PackageSnapshotExecuteMode merged = PackageSnapshotExecuteMode.None;
		foreach (BLL.ActionSet actionSet in actionSets)
		{
			PackageSnapshotExecuteMode mode = actionSet.ResolveExecuteMode(context, includeAll, validate, strict);
			// Accumulates by ref, so the result depends on every action set, with the strict flag
			// passed through to the merge.
			BLL.ActionSet.MergeExecuteMode(ref merged, mode, strict);
			count++;
		}
		if (type == ActionSetType.Repair)
		{
			// A Repair runner with any action set returns the merged value even when it is None;
			// only zero action sets give ForceInstall, e.g. no Repair records yields count 0 and
			// merged None, so ForceInstall.
			if (merged != PackageSnapshotExecuteMode.None || count != 0)
			{
				return merged;
			}
			return PackageSnapshotExecuteMode.ForceInstall;
		}
		return merged;
	}

	internal void UpdateSnapshots(ref Dictionary<Guid, PackageSnapshot> snapshots, ExecuteContext context, ExecuteContextStage stage, bool force)
	{
		foreach (BLL.ActionSet actionSet in actionSets)
		{
			// The same dictionary reference is passed to each set in order, so each set sees the
			// changes of the ones before it.
			actionSet.ApplyToSnapshots(ref snapshots, context, stage, force);
		}
	}

	/// <summary>
	/// Lazy: no action set is asked for content until the sequence is enumerated, and content comes
	/// set by set in list order.
	/// </summary>
	internal IEnumerable<ContentRef> EnumerateContent(ExecuteContext context, bool includeAll, bool stopOnError)
	{
		foreach (BLL.ActionSet actionSet in actionSets)
		{
			foreach (ContentRef content in actionSet.EnumerateContent(context, includeAll, stopOnError))
			{
				yield return content;
			}
		}
	}

	private static EventType GetEventType(ActionSetType type, bool isSpecialEntity)
	{
		EventType eventType;
		switch (type)
		{
		case ActionSetType.Distribute:
			eventType = EventType.DistributePackage;
			break;
		case ActionSetType.Install:
			eventType = (isSpecialEntity ? EventType.InstallDeployment : EventType.InstallPackage);
			break;
		case ActionSetType.Launch:
			eventType = EventType.LaunchPackage;
			break;
		case ActionSetType.Repair:
			eventType = EventType.RepairPackage;
			break;
		case ActionSetType.Uninstall:
			eventType = EventType.UninstallPackage;
			break;
		default:
			throw new ArgumentException("@a");
		}
		return eventType;
	}

	internal int Execute(ExecuteContext context, string collection)
	{
		if (type == ActionSetType.Launch)
		{
			// Launch runs with its progress hidden.
			context.Progress.Hidden = true;
		}
		int executed = 0;
		bool skipRemaining = false;
		BLL.Package package = snapshot.Find<BLL.Package>();
		Zone zone = package.Find<Zone>();
		bool resumed = false;
		bool failed = false;
		EnvironmentContextToken token = default(EnvironmentContextToken);
		object lockObject;
		if (executeMode != PackageSnapshotExecuteMode.None)
		{
			LogManager.Write(LogLevel.Info, string.Format("Starting {0} for package {1}-({2}) PackageVersion={3} Type={4} Execution={5} PackageExecution={6} Collection={7}.", type, package.Name, package.ID, snapshot.Version, snapshot.Type, executeMode, forceMode, collection));
		}
		token = EnvironmentContextToken.Get(context);
		// A null lock means this type runs unlocked; a taken lock is released in the finally
		// block.
		lockObject = package.ActionStates.GetExecuteLock(context, type, executeMode);
		if (lockObject != null)
		{
			Monitor.Enter(lockObject);
		}
		try
		{
			ExecuteContext childContext = new ExecuteContext(context, context.Progress.Span());
			// Total is at least 1, so completing progress on an empty list still covers one unit.
			childContext.Progress.Total = ((actionSets.Count == 0) ? 1 : actionSets.Count);
			if (forceMode != PackageSnapshotExecuteMode.None)
			{
				bool aborted = false;
				bool resumeViaParent = false;
				foreach (BLL.ActionSet actionSet in actionSets)
				{
					try
					{
						// A set runs only when its Collection equals the given collection ignoring
						// case; a null collection matches only sets whose Collection is null.
						if ((collection == null && actionSet.Collection != null) || !string.Equals(actionSet.Collection, collection, StringComparison.OrdinalIgnoreCase))
						{
							continue;
						}
						if (skipRemaining)
						{
							LogManager.Write(LogLevel.Verbose, $"Skipping {actionSet.Name} action {actionSet.ID} for {type}.");
							continue;
						}
						try
						{
							// After a Continue directive, later sets are executed with
							// resumeViaParent set to true.
							executed += actionSet.Execute(childContext, resumeViaParent, forceMode != 0);
							continue;
						}
						catch (AgentException agentException)
						{
							// ShutdownRequestedResume makes every later matching set be logged and
							// skipped, SkipActionSet moves on to the next set, and any other
							// directive than Continue is rethrown.
							if (agentException.ResumeAction == ResumeAction.ShutdownRequestedResume)
							{
								skipRemaining = true;
								continue;
							}
							if (agentException.ResumeAction == ResumeAction.SkipActionSet)
							{
								skipRemaining = false;
								continue;
							}
							if (agentException.ResumeAction == ResumeAction.Continue)
							{
								resumeViaParent = true;
								continue;
							}
							throw;
						}
					}
					catch
					{
						// Marks the set as aborted so the finally block does not count progress
						// for the set whose exception escapes.
						aborted = true;
						throw;
					}
					finally
					{
						if (!aborted)
						{
							childContext.Progress.Increment();
						}
					}
				}
				package.ActionStates.MarkExecuted(context, snapshot, type, forceMode == PackageSnapshotExecuteMode.Always);
				childContext.Progress.Complete();
				if (resumeViaParent)
				{
					LogManager.Write(LogLevel.Verbose, "Resume levels canceled further processing of action sets. Recording failure at this level.");
					// Turns an absorbed Continue directive into an exception for the caller, after
					// the state has been recorded; the catch below logs it as up to date and sets
					// resumed.
					throw new AgentException("Resume directive processed. Continuing to resume via parent package.")
					{
						ResumeAction = ResumeAction.Continue
					};
				}
				LogManager.Write(LogLevel.Info, $"Complete {type} for package {package.Name}-({package.ID}) PackageVersion={snapshot.Version} Type={snapshot.Type} Status=Updated.");
			}
			else
			{
				LogManager.Write(LogLevel.Info, $"Complete {type} for package {package.Name}-({package.ID}) PackageVersion={snapshot.Version} Type={snapshot.Type} Status=UpToDate.");
				package.ActionStates.MarkExecuted(context, snapshot, type, false);
				childContext.Progress.Complete();
			}
		}
		catch (Exception exception)
		{
			failed = true;
			AgentException agentException = exception as AgentException;
			// Only non-AgentException errors or a Throw directive record a failure and publish a
			// failure event; other directives are logged as up to date before being rethrown.
			if (agentException == null || agentException.ResumeAction == ResumeAction.Throw)
			{
				LogManager.Write(LogLevel.Error, $"Failed {type} for package {package.Name}-({package.ID}) PackageVersion={snapshot.Version} Type={snapshot.Type} Reason=Execution Error.");
				package.ActionStates.MarkFailed(context, snapshot, type);
				zone.EventSet.PublishWithDetails(token, GetEventType(type, package.IsSpecialEntity), EventStatus.Failed, new Dictionary<string, object>
				{
					["Message"] = exception.Message,
					["Collection"] = ((type == ActionSetType.Launch || type == ActionSetType.Repair) ? collection : null)
				}, package.ID, snapshot.ID);
			}
			else
			{
				LogManager.Write(LogLevel.Info, $"Complete {type} for package {package.Name}-({package.ID}) PackageVersion={snapshot.Version} Type={snapshot.Type} Status=UpToDate.");
			}
			AgentException resumeException = exception as AgentException;
			if (resumeException != null && resumeException.ResumeAction == ResumeAction.Continue)
			{
				// Lets the finally block publish success even though failed is now true.
				resumed = true;
			}
			throw;
		}
		finally
		{
			// Success is published when at least one action ran without failure, or when resuming
			// via the parent: (executed > 0 && !failed) || resumed.
			if (executed > 0 && !failed || resumed)
			{
				zone.EventSet.PublishWithDetails(token, GetEventType(type, package.IsSpecialEntity), EventStatus.Success, new Dictionary<string, object>
				{
					["Collection"] = ((type == ActionSetType.Launch || type == ActionSetType.Repair) ? collection : null)
				}, package.ID, snapshot.ID);
			}
			if (lockObject != null)
			{
				Monitor.Exit(lockObject);
			}
			// Runs on every exit path, applying the snapshot to the workspace items whenever a
			// token and workspace are present.
			token?.Workspace?.Items.ApplyPackageSnapshot(token, snapshot);
		}
		return executed;
	}
}
