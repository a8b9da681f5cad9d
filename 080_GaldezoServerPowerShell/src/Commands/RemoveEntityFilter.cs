/*
 * Clears entity filters. A standalone entity filter is deleted outright. For a package snapshot,
 * action, action set, condition set, deployment or deployment action, the owner's Filters property
 * is set to null instead. Each input type has its own parameter set, and all of them sit at
 * position 0 and take pipeline input, so PowerShell picks the set from the type of object given.
 * Only the chosen set's parameter is bound, which is why ProcessRecord null-checks each array and
 * runs just the loop that has data. Every item is confirmed by its ID through ShouldProcess.
 */
using System;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [ Cmdlet( "Remove", "GaldezoEntityFilter", SupportsShouldProcess = true ) ]
    public class RemoveEntityFilter :BaseCmdlet
    {
        /// <summary>
        /// ValidateNotNullOrEmpty here rejects an empty array. The other sets use ValidateNotNull,
        /// so an empty array there just runs zero iterations.
        /// </summary>
        [ Parameter( Position = 0, ParameterSetName = "EntityFilter", ValueFromPipeline = true, Mandatory = true ) ]
        [ ValidateNotNullOrEmpty ]
        public EntityFilter[] EntityFilter { get; set; }

        [ Parameter( Position = 0, ParameterSetName = "Snapshot", ValueFromPipeline = true, Mandatory = true ) ]
        [ ValidateNotNull ]
        public PackageSnapshot[] Snapshot { get; set; }

        [ Parameter( Position = 0, ParameterSetName = "Action", ValueFromPipeline = true, Mandatory = true ) ]
        [ ValidateNotNull ]
        public Types.Action[] Action { get; set; }

        [ Parameter( Position = 0, ParameterSetName = "ActionSet", ValueFromPipeline = true, Mandatory = true ) ]
        [ ValidateNotNull ]
        public ActionSet[] ActionSet { get; set; }

        [ Parameter( Position = 0, ParameterSetName = "ConditionSet", ValueFromPipeline = true, Mandatory = true ) ]
        [ ValidateNotNull ]
        public ConditionSet[] ConditionSet { get; set; }

        [ Parameter( Position = 0, ParameterSetName = "Deployment", ValueFromPipeline = true, Mandatory = true ) ]
        [ ValidateNotNull ]
        public Deployment[] Deployment { get; set; }

        [ Parameter( Position = 0, ParameterSetName = "DeploymentAction", ValueFromPipeline = true, Mandatory = true ) ]
        [ ValidateNotNull ]
        public DeploymentAction[] DeploymentAction { get; set; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            if( this.EntityFilter != null )
                foreach( var entityFilter in this.EntityFilter )
                {
                    if( this.ShouldProcess( entityFilter.ID.ToString() ) )
                    {
                        // Unlike the other branches, this deletes the entity filter itself instead
                        // of clearing a reference held by an owner.
                        entityFilter.GetEntityFilter().Delete();
                    }
                }

            if( this.Snapshot != null )
                foreach( var entityFilter in this.Snapshot )
                {
                    if( this.ShouldProcess( entityFilter.ID.ToString() ) )
                    {
                        // Only the snapshot's Filters reference is cleared here; the snapshot
                        // itself is not deleted.
                        entityFilter.GetData().Filters = null;
                    }
                }

            if( this.Action != null )
                foreach( var entityFilter in this.Action )
                {
                    if( this.ShouldProcess( entityFilter.ID.ToString() ) )
                    {
                        entityFilter.GetData().Filters = null;
                    }
                }

            if( this.ActionSet != null )
                foreach( var entityFilter in this.ActionSet )
                {
                    if( this.ShouldProcess( entityFilter.ID.ToString() ) )
                    {
                        entityFilter.GetData().Filters = null;
                    }
                }

            if( this.ConditionSet != null )
                foreach( var entityFilter in this.ConditionSet )
                {
                    if( this.ShouldProcess( entityFilter.ID.ToString() ) )
                    {
                        entityFilter.GetData().Filters = null;
                    }
                }

            if( this.Deployment != null )
                foreach( var entityFilter in this.Deployment )
                {
                    if( this.ShouldProcess( entityFilter.ID.ToString() ) )
                    {
                        entityFilter.GetData().Filters = null;
                    }
                }

            // The loop variable keeps the name entityFilter in every branch, though here it holds
            // a deployment action.
            if( this.DeploymentAction != null )
                foreach( var entityFilter in this.DeploymentAction )
                {
                    if( this.ShouldProcess( entityFilter.ID.ToString() ) )
                    {
                        entityFilter.GetData().Filters = null;
                    }
                }
        }
    }
}
