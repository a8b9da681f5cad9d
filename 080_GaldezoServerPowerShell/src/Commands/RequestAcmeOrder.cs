using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// Request a new ACME order for the provided zone domain.
    /// </summary>
    [Cmdlet( VerbsLifecycle.Request, "GaldezoAcmeOrder", SupportsShouldProcess = true )]
    [OutputType( "Task" )]
    public class RequestAcmeOrder : BaseCmdlet
    {
        private ZoneDomain[] domain;

        /// <summary>
        /// Specifies the domain to request an ACME order for.
        /// </summary>
        [Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true ), ValidateNotNullOrEmpty]
        public ZoneDomain[] Domain { get => domain; set => domain = value; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            foreach ( ZoneDomain current in Domain )
            {
                if ( ShouldProcess( current.Name ) )
                    WriteObject( current.GetData().RequestAcmeOrder( ) );
            }
        }
    }
}
