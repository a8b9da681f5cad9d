/*
 * Writes a deployment's assignments to the pipeline for each deployment received, choosing between
 * listing all of them, one direct lookup, or a filtered scan of the full list based on how many
 * distinct string IDs were given.
 */
using Galdezo.Server.PowerShell.Types;
using System;
using System.Linq;
using System.Collections.Generic;

using PS = System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    [PS::Cmdlet(PS::VerbsCommon.Get, nounName: "GaldezoDeploymentAssignment", DefaultParameterSetName = "None")]
    [PS::OutputType("DeploymentAssignment")]
    public class GetDeploymentAssignment : BaseCmdlet
    {
        [PS::Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [PS::ValidateNotNull]
        public Deployment Deployment { get; set; }

        [PS::Parameter(Position = 1, ParameterSetName = "ID", Mandatory = true)]
        [PS::ValidateNotNullOrEmpty]
        public String[] ID { get; set; }

        protected override void ProcessRecord(GaldezoContext context)
        {
            // The default string comparer is case-sensitive, so IDs that differ only in case stay
            // distinct and are matched exactly against assignment IDs.
            var ids = new HashSet<String>();
            if (ID?.Length > 0)
            {
                foreach (var id in ID)
                {
                    ids.Add(id);
                }
            }

            var result = new List<Object>(ids.Count);

            var deployment = Deployment.GetData();

            // Outside the ID parameter set, ID stays null and the set stays empty, which selects
            // the full listing.
            if (ids.Count == 0)
            {
                result.AddRange(deployment.Assignments.List());
            }
            else if (ids.Count == 1)
            {
                result.Add(deployment.Assignments.Get(ids.First()));
            }
            else if (ids.Count > 1)
            {
                foreach (var assignment in deployment.Assignments.List())
                {
                    if (ids.Contains(assignment.ID))
                    {
                        result.Add(assignment);
                    }
                }
            }

            // Passing true enumerates the list, so each assignment reaches the pipeline as its own
            // object rather than as one list.
            WriteObject(result, true);
        }
    }
}
