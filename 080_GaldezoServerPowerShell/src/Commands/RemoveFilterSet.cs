/*
 * Deletes each given filter set by calling Delete on the object returned by GetFilterSet, after
 * ShouldProcess approves it under its ID. Under -WhatIf, or when a -Confirm prompt is declined,
 * that set is skipped and the loop moves on to the next.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [ Cmdlet( "Remove", "GaldezoFilterSet", SupportsShouldProcess = true ) ]
    public class RemoveFilterSet :BaseCmdlet
    {
        [ Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true ) ]
        [ ValidateNotNullOrEmpty ]
        public FilterSet[] FilterSet { get; set; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            foreach( var filterSet in this.FilterSet )
            {
                if( this.ShouldProcess( filterSet.ID.ToString() ) )
                {
                    filterSet.GetFilterSet().Delete();
                }
            }
        }
    }
}
