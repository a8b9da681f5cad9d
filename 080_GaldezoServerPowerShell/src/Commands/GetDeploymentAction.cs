/*
 * Writes a deployment's actions to the pipeline for each deployment record received. With no ID it
 * lists every action, with one distinct ID it does a single direct lookup, and with several IDs it
 * scans the full action list and keeps the requested ones.
 */
using Galdezo.Server.PowerShell.Types;
using System;
using System.Linq;
using System.Collections.Generic;

using PS = System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    [PS::Cmdlet(PS::VerbsCommon.Get, nounName: "GaldezoDeploymentAction", DefaultParameterSetName = "None")]
    [PS::OutputType("DeploymentAction")]
    public class GetDeploymentAction : BaseCmdlet
    {
        [PS::Parameter(Position = 0, ValueFromPipeline = true, Mandatory  = true)]
        [PS::ValidateNotNull]
        public Deployment Deployment { get; set; }

        [PS::Parameter(Position = 1, ParameterSetName = "ID", Mandatory = true)]
        [PS::ValidateNotNullOrEmpty]
        public Guid[] ID { get; set; }

        protected override void ProcessRecord(GaldezoContext context)
        {
            // A set collapses repeated IDs, so passing the same GUID twice counts as one ID and
            // takes the single-lookup path.
            var ids = new HashSet<Guid>();
            if (ID?.Length > 0)
            {
                foreach (var guid in ID)
                {
                    ids.Add(guid);
                }
            }

            var result = new List<Object>(ids.Count);

            var deployment = Deployment.GetData();

            if (ids.Count == 0)
            {
                result.AddRange(deployment.Actions.List());
            }
            else if (ids.Count == 1)
            {
                result.Add(deployment.Actions.Get(ids.First()));
            }
            else if (ids.Count > 1)
            {
                // With more than one ID, every action is listed once and filtered locally instead
                // of looked up per ID, so output follows the list order rather than the order of
                // ID.
                foreach (var action in deployment.Actions.List())
                {
                    if (ids.Contains(action.ID))
                    {
                        result.Add(action);
                    }
                }
            }

            WriteObject(result, true);
        }
    }
}
