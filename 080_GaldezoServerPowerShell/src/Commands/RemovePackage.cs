/*
 * Deletes packages from the context root's Packages collection by ID once ShouldProcess approves
 * each by name. With -WhatIf nothing is deleted and each package is only reported.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [ Cmdlet( "Remove", "GaldezoPackage", SupportsShouldProcess = true ) ]
    public class RemovePackage :BaseCmdlet
    {
        [ Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true ) ]
        [ ValidateNotNullOrEmpty ]
        public Package[] Package { get; set; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            foreach( var package in this.Package )
            {
                if( this.ShouldProcess( package.Name ) )
                {
                    context.Root.Packages.Delete( package.ID );
                }
            }
        }
    }
}
