/*
 * Holds one result of DeploymentAssignments.Resolve: a deployment, the deployment's package, and
 * the effective entitlement stage. Stage starts at Production, and only internal code such as
 * Resolve lowers it.
 */
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	public class DeploymentItem
	{
		private Galdezo.Server.BLL.Deployment deployment;
		private Galdezo.Server.BLL.Package package;

		public Galdezo.Server.BLL.Deployment Deployment
		{
			get { return this.deployment; }
			internal set { this.deployment = value; }
		}

		public Galdezo.Server.BLL.Package Package
		{
			get { return this.package; }
			internal set { this.package = value; }
		}

		public PackageEntitlementStage Stage
		{
			get { return this.stage; }
			internal set { this.stage = value; }
		}
		private PackageEntitlementStage stage = PackageEntitlementStage.Production;

		internal DeploymentItem(Deployment deployment)
		{
			this.Deployment = deployment;
			// The package is copied once here, so it does not follow later changes to the
			// deployment.
			this.Package = deployment._Package;
		}
	}
}
