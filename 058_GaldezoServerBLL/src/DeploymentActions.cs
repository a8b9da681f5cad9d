/*
 * Presents the actions of a deployment as a REST collection. The actions are stored in the action
 * set of type Install inside the Development snapshot of the deployment's package.
 * InternalGetActionSet finds that set. Only when called with CacheBehavior.Bypass does it create a
 * missing snapshot or set. Add links a new DeploymentAction to that set and commits it. Get and
 * List wrap the stored actions and hide the ones the caller cannot read.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	public class DeploymentActions : EntitySet<Guid, DeploymentAction>
	{
		private readonly Deployment deployment;
		protected internal override AuthorizationType Authorization
		{
			get { return AuthorizationType.Parent; }
		}
		protected override IEntity Parent
		{
			get { return this.deployment; }
		}
		internal DeploymentActions(Deployment deployment)
		{
			this.deployment = deployment;
		}

		private ActionSet InternalGetActionSet(CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			ActionSet actionSet = null;
			PackageSnapshot snapshot = this.deployment._Package.Snapshots.Get(PackageEntitlementStage.Development, behavior, CacheAccess.Read);
			if (snapshot != null)
			{
				// If several sets have type Install, the first one listed is used.
				foreach (ActionSet set in snapshot.ActionSets.List(behavior, CacheAccess.Read))
					if (set.Type == ActionSetType.Install)
					{
						actionSet = set;
						break;
					}
			}
			else if (behavior == CacheBehavior.Bypass)
				this.deployment._Package.Snapshots.Add(snapshot = new PackageSnapshot());
			else
				return null;

			// Create predefined action sets where the structure requires it.
			if (actionSet == null && behavior == CacheBehavior.Bypass)
				snapshot.ActionSets.Add(
					actionSet = new ActionSet
					{
						Enabled = true,
						Frequency = ActionSetFrequency.OncePerDevice,
						Type = ActionSetType.Install,
						Process = ActionSetProcess.Sequential,
						Name = "Installation",
					});

			// Null comes back when there is no snapshot and behavior is not Bypass, or when the
			// snapshot has no Install set and behavior is not Bypass. With Bypass and no snapshot,
			// a new snapshot and an enabled sequential "Installation" set are created.
			return actionSet;
		}

		public override void Add(EnvironmentContext context, DeploymentAction entity)
		{
			// Promote deployment action to part of the collection and add it to the database.
			ActionSet installSet = null;
			// The linking runs elevated, but the commit below runs outside that scope, so
			// InternalCommit checks permissions against the caller's context.
			using (new EnvironmentScope(context.Elevated))
			{
				if (entity.InternalDeployment != null)
					throw new ArgumentException("The deployment action is already linked to this deployment.", nameof(entity));

				entity.InternalDeployment = this.deployment;
				// Bypass lets the snapshot and the install set be created on demand; if it still
				// yields null, the request is rejected.
				installSet = this.InternalGetActionSet(CacheBehavior.Bypass, CacheAccess.Read);
				if (installSet == null)
					throw new RestBadRequestException();
				// The new action's parent is the install action set, not the deployment.
				entity.InternalDeploymentID = installSet.ID;
			}

			entity.Commit(context);
		}

		public override DeploymentAction Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			Action action;
			using (new EnvironmentScope(context.Elevated))
			{
				// The set lookup always uses the default cache behavior and never creates
				// anything; the caller's behavior and access apply only to the action lookup.
				ActionSet actionSet = this.InternalGetActionSet(CacheBehavior.Default, CacheAccess.Read);
				if (actionSet == null)
					return null;
				action = actionSet.Actions.Get(id, behavior, access);
				if (action == null)
					return null;
			}

			DeploymentAction deploymentAction =  new DeploymentAction(this.deployment, action);
			// An action the caller may not read is reported as null, exactly like one that does
			// not exist.
			if (!deploymentAction.Authorized(context, "read"))
				return null;
			return deploymentAction;
		}

		public override IEnumerable<DeploymentAction> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			ActionSet actionSet = this.InternalGetActionSet(CacheBehavior.Default, CacheAccess.Read);
			// With no install set, the sequence is empty rather than null.
			if (actionSet == null)
				yield break;
			foreach (Action action in actionSet.Actions.List(behavior, access))
			{
				DeploymentAction deploymentAction = new DeploymentAction(this.deployment, action);
				// Unreadable actions are skipped silently, so the count can be smaller than the
				// set's actual size.
				if (!deploymentAction.Authorized(context, "read"))
					continue;
				yield return deploymentAction;
			}
		}
	}
}
