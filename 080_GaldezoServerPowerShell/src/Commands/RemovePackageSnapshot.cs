/*
 * Deletes package snapshots through each snapshot's underlying data object, and each one is
 * confirmed through ShouldProcess.
 */
using System;
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    [ Cmdlet( "Remove", "GaldezoPackageSnapshot", SupportsShouldProcess = true ) ]
    public class RemovePackageSnapshot :BaseCmdlet
    {
        [ Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true ) ]
        [ ValidateNotNullOrEmpty ]
        public Types.PackageSnapshot[] Snapshot { get; set; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            foreach( var snapshot in this.Snapshot )
            {
                // A null, empty or whitespace-only name makes the prompt show the snapshot's Type
                // instead, so every snapshot gets a readable target.
                if( this.ShouldProcess( !string.IsNullOrWhiteSpace(snapshot.Name) ? snapshot.Name : snapshot.Type.ToString() ) )
                {
                    snapshot.GetData().Delete( );
                }
            }
        }
    }
}
