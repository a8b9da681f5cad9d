/*
 * Removes packages from one license's Packages list. The license comes from the pipeline, and the
 * packages come by position, by name or from a piped object's Package property. Only the link is
 * removed; the packages are not deleted from the context root here.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [ Cmdlet( "Remove", "GaldezoLicensePackage", SupportsShouldProcess = true ) ]
    public class RemoveLicensePackage :BaseCmdlet
    {
        [ Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true ) ]
        [ ValidateNotNull ]
        public License License { get; set; }

        [ Parameter( Position = 1, ValueFromPipelineByPropertyName = true, Mandatory = true ) ]
        [ ValidateNotNull ]
        public Package[] Package { get; set; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            foreach( var licensePackage in this.Package )
            {
                if( this.ShouldProcess( licensePackage.Name ) )
                {
                    this.License.GetLicense().Packages.Remove( licensePackage.GetData() );
                }
            }
        }
    }
}
