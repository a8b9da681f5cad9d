using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// Adds a new license package instance.
    /// </summary>
    [Cmdlet( VerbsCommon.Add, "GaldezoLicensePackage", SupportsShouldProcess = true )]
    public class AddLicensePackage : BaseCmdlet
    {
        private License license;
        private Package[] package;

        /// <summary>
        /// Specifies the type of license to add this package to.
        /// </summary>
        [Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true ), ValidateNotNull]
        public License License { get => license; set => license = value; }

        /// <summary>
        /// Specifies the type of package to add to this license.
        /// </summary>
        [Parameter( Position = 1, ValueFromPipelineByPropertyName = true, Mandatory = true ), ValidateNotNull]
        public Package[] Package { get => package; set => package = value; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            foreach ( Package current in Package )
            {
                if ( ShouldProcess( current.Name ) )
                    License.GetLicense().Packages.Add( current.GetData() );
            }
        }
    }
}
