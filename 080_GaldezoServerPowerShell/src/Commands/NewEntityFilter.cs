/*
 * Builds one EntityFilter from the Operator parameter and assigns it as the Filters value on the
 * data of each bound or piped entity. Each parameter set admits one entity kind, and every array
 * is checked for null so that only the bound one is walked. Each assignment is gated by
 * ShouldProcess on the entity ID, so -WhatIf skips it. Nothing is written to the output.
 */
using System.Management.Automation;

using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;

using Action = Galdezo.Server.PowerShell.Types.Action;
using ActionSet = Galdezo.Server.PowerShell.Types.ActionSet;
using ConditionSet = Galdezo.Server.PowerShell.Types.ConditionSet;
using Deployment = Galdezo.Server.PowerShell.Types.Deployment;
using DeploymentAction = Galdezo.Server.PowerShell.Types.DeploymentAction;
using EntityFilter = Galdezo.API.Server.V3.EntityFilter;
using PackageSnapshot = Galdezo.Server.PowerShell.Types.PackageSnapshot;

namespace Galdezo.Server.PowerShell.Commands
{
	[Cmdlet("New", "GaldezoEntityFilter", SupportsShouldProcess = true)]
	[OutputType(new []{"EntityFilter"})]
	public class NewEntityFilter : BaseCmdlet
	{
		// Created once per cmdlet instance, so the same object is assigned to every target across
		// all pipeline records.
		private readonly EntityFilter filter = new EntityFilter();

		// Has no parameter set name, so it combines with any entity set, and it writes straight
		// into the filter field.
		[Parameter]
		public FilterSetOperator Operator
		{
			get => filter.Operator;
			set => filter.Operator = value;
		}

		[Parameter(Position = 0, ParameterSetName = "Snapshot", ValueFromPipeline = true, Mandatory = true)][ValidateNotNull]
		public PackageSnapshot[] Snapshot { get; set; }

		[Parameter(Position = 0, ParameterSetName = "Action", ValueFromPipeline = true, Mandatory = true)][ValidateNotNull]
		public Action[] Action { get; set; }

		[Parameter(Position = 0, ParameterSetName = "ActionSet", ValueFromPipeline = true, Mandatory = true)][ValidateNotNull]
		public ActionSet[] ActionSet { get; set; }

		[Parameter(Position = 0, ParameterSetName = "ConditionSet", ValueFromPipeline = true, Mandatory = true)][ValidateNotNull]
		public ConditionSet[] ConditionSet { get; set; }

		[Parameter(Position = 0, ParameterSetName = "Deployment", ValueFromPipeline = true, Mandatory = true)][ValidateNotNull]
		public Deployment[] Deployment { get; set; }

		[Parameter(Position = 0, ParameterSetName = "DeploymentAction", ValueFromPipeline = true, Mandatory = true)][ValidateNotNull]
		public DeploymentAction[] DeploymentAction { get; set; }

		protected override void ProcessRecord(GaldezoContext context)
		{
			// ValidateNotNull rejects a null array but accepts an empty one, and an empty array
			// leaves this loop with nothing to do.
			if (Snapshot != null)
				foreach (var snapshot in Snapshot)
					if (ShouldProcess(snapshot.ID.ToString()))
						snapshot.GetData().Filters = filter;

			if (Action != null)
				foreach (var action in Action)
					if (ShouldProcess(action.ID.ToString()))
						action.GetData().Filters = filter;

			if (ActionSet != null)
				foreach (var actionset in ActionSet)
					if (ShouldProcess(actionset.ID.ToString()))
						actionset.GetData().Filters = filter;

			if (ConditionSet != null)
				foreach (var conditionset in ConditionSet)
					if (ShouldProcess(conditionset.ID.ToString()))
						conditionset.GetData().Filters = filter;

			if (Deployment != null)
				foreach (var deployment in Deployment)
					if (ShouldProcess(deployment.ID.ToString()))
						deployment.GetData().Filters = filter;

			if (DeploymentAction != null)
				foreach (var deploymentaction in DeploymentAction)
					if (ShouldProcess(deploymentaction.ID.ToString()))
						deploymentaction.GetData().Filters = filter;
		}
	}
}
