/*
 * Implements Get-GaldezoEntityFilter, which asks EntityFilter.GetFilter for the filter of each
 * piped entity and writes it when there is one.
 */
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Internal;
using Galdezo.Server.PowerShell.Types;
using System.Management.Automation;
using EntityFilter = Galdezo.Server.PowerShell.Types.EntityFilter;
using Entity = Galdezo.Server.PowerShell.Types.Entity;

namespace Galdezo.Server.PowerShell.Commands {
    [Cmdlet(VerbsCommon.Get, "GaldezoEntityFilter")] [OutputType(new string[] { "EntityFilter" })]
    public class GetEntityFilter : BaseCmdlet
    {
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)] [ValidateNotNull] public Entity Entity { get => _entity; set => _entity = value; } private Entity _entity;

        protected override void ProcessRecord(GaldezoContext context) {
            Galdezo.API.Server.V3.EntityFilter x = EntityFilter.GetFilter(Entity);
            // An entity without a filter yields nothing, rather than a null on the pipeline.
            if (x != null) WriteObject(x);
        }
    }       
} 
