/*
 * Deletes tags from the context root's Tags collection by ID. Each tag is confirmed by name
 * through ShouldProcess, so -WhatIf and -Confirm act on tags one at a time.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [ Cmdlet( "Remove", "GaldezoTag", SupportsShouldProcess = true ) ]
    public class RemoveTag :BaseCmdlet
    {
        [ Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true ) ]
        [ ValidateNotNullOrEmpty ]
        public Tag[] Tag { get; set; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            foreach( var tag in this.Tag )
            {
                if( this.ShouldProcess( tag.Name ) )
                {
                    context.Root.Tags.Delete( tag.ID );
                }
            }
        }
    }
}
