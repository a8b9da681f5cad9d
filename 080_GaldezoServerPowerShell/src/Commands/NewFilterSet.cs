/*
 * Adds one FilterSet to the entity filter of each selected target and writes each created set.
 * Targets arrive either as existing entity filters or as entities whose data holds a Filters
 * value; one parameter set is bound per call, and the null checks pick the bound array. An entity
 * whose Filters is still null first gets a new empty EntityFilter through Set, and the filter that
 * Set returns receives the set. Each step is gated by ShouldProcess on the target ID.
 */
using System.Collections.Generic;
using System.Management.Automation;

using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;

using Action = Galdezo.Server.PowerShell.Types.Action;
using ActionSet = Galdezo.Server.PowerShell.Types.ActionSet;
using Deployment = Galdezo.Server.PowerShell.Types.Deployment;
using DeploymentAction = Galdezo.Server.PowerShell.Types.DeploymentAction;
using EntityFilter = Galdezo.Server.PowerShell.Types.EntityFilter;
using FilterSet = Galdezo.API.Server.V3.FilterSet;
using PackageSnapshot = Galdezo.Server.PowerShell.Types.PackageSnapshot;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet("New", "GaldezoFilterSet", SupportsShouldProcess = true)]
	[OutputType(new []{"FilterSet"})]
	public class NewFilterSet : BaseCmdlet
	{
		// A single FilterSet instance is reused as the argument to every Create call this cmdlet
		// instance makes.
		private readonly FilterSet filterset = new FilterSet();

		// ValidateNotNullOrEmpty rejects an empty array here, whereas the entity sets below use
		// ValidateNotNull and accept an empty array, which creates nothing.
		[Parameter(Position = 0, ParameterSetName = "EntityFilter", ValueFromPipeline = true, Mandatory = true)][ValidateNotNullOrEmpty]
		public EntityFilter[] EntityFilter { get; set; }

		[Parameter(Position = 0, ParameterSetName = "Snapshot", ValueFromPipeline = true, Mandatory = true)][ValidateNotNull]
		public PackageSnapshot[] Snapshot { get; set; }

		[Parameter(Position = 0, ParameterSetName = "Action", ValueFromPipeline = true, Mandatory = true)][ValidateNotNull]
		public Action[] Action { get; set; }

		[Parameter(Position = 0, ParameterSetName = "ActionSet", ValueFromPipeline = true, Mandatory = true)][ValidateNotNull]
		public ActionSet[] ActionSet { get; set; }

		[Parameter(Position = 0, ParameterSetName = "Deployment", ValueFromPipeline = true, Mandatory = true)][ValidateNotNull]
		public Deployment[] Deployment { get; set; }

		[Parameter(Position = 0, ParameterSetName = "DeploymentAction", ValueFromPipeline = true, Mandatory = true)][ValidateNotNull]
		public DeploymentAction[] DeploymentAction { get; set; }

		protected override void ProcessRecord(GaldezoContext context)
		{
			if (EntityFilter != null)
				foreach (var filter in EntityFilter)
					if (ShouldProcess(filter.ID.ToString()))
						WriteObject(filter.GetEntityFilter().Sets.Create(filterset));

			if (Snapshot != null)
				foreach (var snapshot in Snapshot)
					if (ShouldProcess(snapshot.ID.ToString()))
					{
						var filter = snapshot.GetData().Filters;

						// An entity with no filter yet gets a fresh EntityFilter through Set, and
						// the new set is created in the filter that Set returns; the same pattern
						// repeats for each entity kind below.
						if (filter == null)
							filter = snapshot.GetData().Set(new Galdezo.API.Server.V3.EntityFilter(), new HashSet<string> { "V" }, true);

						// The created set is written per target, so three targets give three
						// output objects.
						WriteObject(filter.Sets.Create(filterset));
					}

			if (Action != null)
				foreach (var action in Action)
					if (ShouldProcess(action.ID.ToString()))
					{
						var filter = action.GetData().Filters;

						if (filter == null)
							filter = action.GetData().Set(new Galdezo.API.Server.V3.EntityFilter(), new HashSet<string> { "V" }, true);

						WriteObject(filter.Sets.Create(filterset));
					}

			if (ActionSet != null)
				foreach (var actionset in ActionSet)
					if (ShouldProcess(actionset.ID.ToString()))
					{
						var filter = actionset.GetData().Filters;

						if (filter == null)
							filter = actionset.GetData().Set(new Galdezo.API.Server.V3.EntityFilter(), new HashSet<string> { "V" }, true);

						WriteObject(filter.Sets.Create(filterset));
					}

			if (Deployment != null)
				foreach (var deployment in Deployment)
					if (ShouldProcess(deployment.ID.ToString()))
					{
						var filter = deployment.GetData().Filters;

						if (filter == null)
							filter = deployment.GetData().Set(new Galdezo.API.Server.V3.EntityFilter(), new HashSet<string> { "V" }, true);

						WriteObject(filter.Sets.Create(filterset));
					}

			if (DeploymentAction != null)
				foreach (var deploymentaction in DeploymentAction)
					if (ShouldProcess(deploymentaction.ID.ToString()))
					{
						var filter = deploymentaction.GetData().Filters;

						if (filter == null)
							filter = deploymentaction.GetData().Set(new Galdezo.API.Server.V3.EntityFilter(), new HashSet<string> { "V" }, true);

						WriteObject(filter.Sets.Create(filterset));
					}
		}
	}
}
