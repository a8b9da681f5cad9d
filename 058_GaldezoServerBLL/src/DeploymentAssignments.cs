/*
 * Presents a deployment's assignments, each backed by a package entitlement of the deployment's
 * package. Get and List read the entitlements elevated, wrap them, and then apply the caller's
 * "read" permission. Add only links an unlinked assignment and commits it. The static Resolve
 * works across all deployments in the caller's zone and returns one DeploymentItem per deployment
 * with a matching entitlement.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	public class DeploymentAssignments : EntitySet<String, DeploymentAssignment>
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

		internal DeploymentAssignments(Deployment deployment)
		{
			this.deployment = deployment;
		}

		public override void Add(EnvironmentContext context, DeploymentAssignment entity)
		{
			// Promote deployment assignment to part of the collection and add it to the database.
			if (entity.Deployment_ != null)
				throw new ArgumentException("The deployment assignment is already linked to this deployment.", nameof(entity));
			// The link must be set before Commit, which runs with the caller's context.
			entity.Deployment_ = this.deployment;

			entity.Commit(context);
		}

		public override DeploymentAssignment Get(EnvironmentContext context, String id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			PackageEntitlement entitlement = this.deployment._Package.Entitlements.Get(context.Elevated, id, behavior, access);
			if (entitlement == null)
				return null;
			DeploymentAssignment assignment = new DeploymentAssignment(this.deployment, entitlement);
			if (!assignment.Authorized(context, "read"))
				throw new RestBadRequestException();
			return assignment;
		}

		public override IEnumerable<DeploymentAssignment> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			// The listing ignores the behavior and access arguments and always uses Default
			// values.
			foreach (PackageEntitlement entitlement in this.deployment._Package.Entitlements.List(context.Elevated, CacheBehavior.Default, CacheAccess.Default))
			{
				DeploymentAssignment assignment = new DeploymentAssignment(this.deployment, entitlement);
				if (!assignment.Authorized(context, "read"))
					continue;
				yield return assignment;
			}
		}

		internal static IEnumerable<DeploymentItem> Resolve(EnvironmentContext context, CacheBehavior behavior)
		{
			// Build enumerable of all deployments that would apply to the given device.
			Dictionary<Guid, DeploymentItem> deployments = new Dictionary<Guid, DeploymentItem>(1);
			// The zone's deployments are indexed by ID so each entitlement can find its deployment
			// by its Parent value.
			Dictionary<Guid, Deployment> source = new Dictionary<Guid, Deployment>(1);
			foreach (Deployment deployment in context.Zone.Deployments.List(context.Elevated, behavior))
				source.Add(deployment.ID, deployment);
			foreach (Galdezo.Server.DAL.PackageEntitlement entitlement in Galdezo.Server.DAL.PackageEntitlements.Resolve(context.Zone.ID, context.Identities, behavior))
			{
				DeploymentItem deployment;
				// Entitlements are grouped by Parent. One whose deployment is not among the zone's
				// deployments is skipped, and no item is created for it.
				if (!deployments.TryGetValue(entitlement.Parent, out deployment))
				{
					Deployment definition;
					if (!source.TryGetValue(entitlement.Parent, out definition))
						continue;
					deployments.Add(definition.ID, deployment = new DeploymentItem(definition));
				}
				// Stage keeps the smallest enum value seen. It starts at Production, so the result
				// is the minimum of Production and the stages of all the deployment's
				// entitlements.
				if (deployment.Stage > (PackageEntitlementStage)entitlement.Stage)
					deployment.Stage = (PackageEntitlementStage)entitlement.Stage;
			}
			// Deployments with no resolved entitlement are absent from the result.
			return deployments.Values;
		}
	}
}
