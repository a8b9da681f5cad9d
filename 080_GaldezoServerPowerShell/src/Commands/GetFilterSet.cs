/*
 * Writes filter sets reached through an entity filter, which is either given directly or built
 * from a piped snapshot, action, action set, deployment or deployment action. ID and EntityRef
 * belong to no named parameter set, so either can narrow the result in every set. Their GUIDs
 * merge into one set that drives a direct lookup, a filtered scan or, when empty, the full list.
 */
using Galdezo.Server.PowerShell.Types;
using System;
using System.Linq;
using System.Collections.Generic;

using PS = System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    [PS::Cmdlet(PS::VerbsCommon.Get, nounName: "GaldezoFilterSet")]
    [PS::OutputType("FilterSet")]
    public class GetFilterSet : BaseCmdlet
    {
        [PS::Parameter(Position = 0, ParameterSetName = "EntityFilter", ValueFromPipeline = true, Mandatory = true)]
        [PS::ValidateNotNull]
        public EntityFilter EntityFilter { get; set; }

        [PS::Parameter(Position = 0, ParameterSetName = "Snapshot", ValueFromPipeline = true, Mandatory = true)]
        [PS::ValidateNotNull]
        public PackageSnapshot Snapshot { get; set; }

        [PS::Parameter(Position = 0, ParameterSetName = "Action", ValueFromPipeline = true, Mandatory = true)]
        [PS::ValidateNotNull]
        public Types.Action Action { get; set; }

        [PS::Parameter(Position = 0, ParameterSetName = "ActionSet", ValueFromPipeline = true, Mandatory = true)]
        [PS::ValidateNotNull]
        public Types.ActionSet ActionSet { get; set; }

        [PS::Parameter(Position = 0, ParameterSetName = "Deployment", ValueFromPipeline = true, Mandatory = true)]
        [PS::ValidateNotNull]
        public Types.Deployment Deployment { get; set; }

        [PS::Parameter(Position = 0, ParameterSetName = "DeploymentAction", ValueFromPipeline = true, Mandatory = true)]
        [PS::ValidateNotNull]
        public Types.DeploymentAction DeploymentAction { get; set; }

        /// <summary>
        /// With no parameter set name, this parameter is available alongside each input parameter
        /// set above.
        /// </summary>
        [PS::Parameter]
        [PS::ValidateNotNullOrEmpty]
        public Guid[] ID { get; set; }

        [PS::Parameter]
        [PS::ValidateNotNullOrEmpty]
        public EntityRef[] EntityRef { get; set; }

        protected override void ProcessRecord(GaldezoContext context)
        {
            var ids = new HashSet<Guid>();
            if (ID?.Length > 0)
            {
                foreach (var guid in ID)
                {
                    ids.Add(guid);
                }
            }

            if (EntityRef?.Length > 0)
            {
                foreach (var er in EntityRef)
                {
                    // Only references of the filter-set entity type contribute IDs; all others are
                    // ignored.
                    if (er.Type == Galdezo.API.Server.V3.EntityType.FilterSet)
                    {
                        ids.Add(er.ID);
                    }
                }
            }

            var result = new List<Object>(ids.Count);

            // EntityFilter is null when a different input set was bound; only one of the five
            // source parameters is bound per set, so the coalescing chain picks it, and the result
            // is stored back in EntityFilter.
            if (EntityFilter == null)
            {
                // If the created entity is not an EntityFilter, the as cast gives null, and the
                // check below leads to an empty result.
                EntityFilter = Entity.NewEntity(EntityFilter.GetFilter(Snapshot ?? (Entity)ActionSet ?? (Entity)Action ?? (Entity)Deployment ?? DeploymentAction)) as EntityFilter;
            }

            var filterset = EntityFilter?.GetEntityFilter();

            // With no filter set available, nothing is queried and an empty list is written.
            if (filterset != null)
            {
                if (ids.Count == 0)
                {
                    result.AddRange(filterset.Sets.List());
                }
                else if (ids.Count == 1)
                {
                    result.Add(filterset.Sets.Get(ids.First()));
                }
                else if (ids.Count > 1)
                {
                    // Several IDs list every set once and keep the matches in list order rather
                    // than fetching each ID separately.
                    foreach (var set in filterset.Sets.List())
                    {
                        if (ids.Contains(set.ID))
                        {
                            result.Add(set);
                        }
                    }
                }
            }

            WriteObject(result, true);
        }
    }
}
