/*
 * Deletes package entitlements by calling Delete on each one's underlying data object, after
 * ShouldProcess confirms it.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [ Cmdlet( "Remove", "GaldezoPackageEntitlement", SupportsShouldProcess = true ) ]
    public class RemovePackageEntitlement :BaseCmdlet
    {
        [ Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true ) ]
        [ ValidateNotNullOrEmpty ]
        public PackageEntitlement[] Entitlement { get; set; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            foreach( var packageEntitlement in this.Entitlement )
            {
                // The prompt shows the identity's display name. It falls back to the entitlement
                // ID when there is no identity or the identity has no display name.
                if( this.ShouldProcess( packageEntitlement.Identity?.DisplayName ?? packageEntitlement.ID ) )
                {
                    packageEntitlement.GetData().Delete();
                }
            }
        }
    }
}
