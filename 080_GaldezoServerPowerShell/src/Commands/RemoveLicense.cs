/*
 * Deletes licenses from the context root's Licenses collection by ID. Each license's name is the
 * ShouldProcess target, so -WhatIf and -Confirm act on licenses one at a time.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [ Cmdlet( "Remove", "GaldezoLicense", SupportsShouldProcess = true ) ]
    public class RemoveLicense :BaseCmdlet
    {
        [ Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true ) ]
        [ ValidateNotNullOrEmpty ]
        public License[] License { get; set; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            foreach( var license in this.License )
            {
                if( this.ShouldProcess( license.Name ) )
                {
                    context.Root.Licenses.Delete( license.ID );
                }
            }
        }
    }
}
