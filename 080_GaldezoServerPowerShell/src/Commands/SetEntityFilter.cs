/*
 * Changes the operator of entity filters, either on entity filter objects themselves or on the
 * filters attached to snapshots, actions, action sets, condition sets, deployments and deployment
 * actions. Each input kind has its own parameter set at position 0, so one invocation binds only
 * one of the seven arrays, and the null checks in ProcessRecord pick the branch that runs. Entity
 * filters are patched through their own object using the _EntityFilter payload and _DirtyFields.
 * The other kinds go to Types.EntityFilter.SetFilter with only the Operator value. Each handled
 * item's result is written to the pipeline.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System.Collections.Generic;
using System.Management.Automation;
using Action = Galdezo.Server.PowerShell.Types.Action;
using EntityFilter = Galdezo.Server.PowerShell.Types.EntityFilter;
using PackageSnapshot = Galdezo.Server.PowerShell.Types.PackageSnapshot;
using ActionSet = Galdezo.Server.PowerShell.Types.ActionSet;
using ConditionSet = Galdezo.Server.PowerShell.Types.ConditionSet;
using Deployment = Galdezo.Server.PowerShell.Types.Deployment;
using DeploymentAction = Galdezo.Server.PowerShell.Types.DeploymentAction;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Set, "GaldezoEntityFilter", SupportsShouldProcess = true)]
    [OutputType("EntityFilter")]
    public class SetEntityFilter : BaseCmdlet
    {
        /// <summary>
        /// Only the EntityFilter branch reads this set; it holds "operator" once -Operator is bound
        /// and stays empty otherwise.
        /// </summary>
        private readonly HashSet<string> _DirtyFields = new HashSet<string>();
        /// <summary>
        /// Payload whose only field set here is the operator; it is created once and reused for
        /// every item.
        /// </summary>
        private readonly API.Server.V3.EntityFilter _EntityFilter = new API.Server.V3.EntityFilter();

        [Parameter(Position = 0, ParameterSetName = "EntityFilter", ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public EntityFilter[] EntityFilter { get; set; }
        [Parameter(Position = 0, ParameterSetName = "Snapshot", ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNull()]
        public PackageSnapshot[] Snapshot { get; set; }
        [Parameter(Position = 0, ParameterSetName = "Action", ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNull()]
        public Action[] Action { get; set; }
        [Parameter(Position = 0, ParameterSetName = "ActionSet", ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNull()]
        public ActionSet[] ActionSet { get; set; }

        [Parameter(Position = 0, ParameterSetName = "ConditionSet", ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNull()]
        public ConditionSet[] ConditionSet { get; set; }

        [Parameter(Position = 0, ParameterSetName = "Deployment", ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNull()]
        public Deployment[] Deployment { get; set; }

        [Parameter(Position = 0, ParameterSetName = "DeploymentAction", ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNull()]
        public DeploymentAction[] DeploymentAction { get; set; }

        /// <summary>
        /// Not tied to a parameter set, so it can be combined with any of the seven input kinds.
        /// </summary>
        [Parameter]
        public FilterSetOperator Operator
        {
            // The non-EntityFilter branches read the operator through this getter, so when
            // -Operator is omitted they receive whatever value the newly created _EntityFilter
            // holds.
            get { return this._EntityFilter.Operator; }
            set
            {
                this._EntityFilter.Operator = value;
                _DirtyFields.Add("operator");
            }
        }

        protected override void ProcessRecord(GaldezoContext context)
        {
            // Arrays from parameter sets that were not chosen stay null, so their blocks are
            // skipped.
            if (EntityFilter != null)
            {
                foreach (var entityFilter in EntityFilter)
                {
                    // The ID string is the ShouldProcess target, so -WhatIf and -Confirm report
                    // items by ID; a declined item is neither patched nor written.
                    if (ShouldProcess(entityFilter.ID.ToString()))
                    {
                        // GetEntityFilter gives the server object, and Patch receives the payload
                        // together with the dirty names; without -Operator the set it gets is
                        // empty.
                        WriteObject(entityFilter.GetEntityFilter().Patch(_EntityFilter, _DirtyFields));
                    }
                }
            }
            if (Snapshot != null)
            {
                foreach (var snapshot in Snapshot)
                {
                    if (ShouldProcess(snapshot.ID.ToString()))
                    {
                        // No dirty-field set goes to SetFilter, so the operator value is passed
                        // whether or not -Operator was bound.
                        WriteObject(Types.EntityFilter.SetFilter(snapshot, Operator));
                    }
                }
            }
            if (Action != null)
            {
                foreach (var action in Action)
                {
                    if (ShouldProcess(action.ID.ToString()))
                    {
                        WriteObject(Types.EntityFilter.SetFilter(action, Operator));
                    }
                }
            }
            if (ActionSet != null)
            {
                foreach (var actionSet in ActionSet)
                {
                    if (ShouldProcess(actionSet.ID.ToString()))
                    {
                        WriteObject(Types.EntityFilter.SetFilter(actionSet, Operator));
                    }
                }
            }
            if (ConditionSet != null)
            {
                foreach (var conditionSet in ConditionSet)
                {
                    if (ShouldProcess(conditionSet.ID.ToString()))
                    {
                        WriteObject(Types.EntityFilter.SetFilter(conditionSet, Operator));
                    }
                }
            }
            if (Deployment != null)
            {
                foreach (var deployment in Deployment)
                {
                    if (ShouldProcess(deployment.ID.ToString()))
                    {
                        WriteObject(Types.EntityFilter.SetFilter(deployment, Operator));
                    }
                }
            }
            if (DeploymentAction != null)
            {
                foreach (var deploymentAction in DeploymentAction)
                {
                    if (ShouldProcess(deploymentAction.ID.ToString()))
                    {
                        // Handled in the same way as the other non-EntityFilter kinds:
                        // confirmation by ID, then SetFilter with the current operator.
                        WriteObject(Types.EntityFilter.SetFilter(deploymentAction, Operator));
                    }
                }
            }
        }
    }
}
