using System;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// Returns the status of an ACME order.
    /// </summary>
    [Cmdlet( VerbsCommon.Get, "GaldezoAcmeOrder", SupportsShouldProcess = true )]
    [OutputType( "Task" )]
    public class GetAcmeOrder : BaseCmdlet
    {
        private ZoneDomain[] domain;

        /// <summary>
        /// Specifies the domain to get the ACME order status of.
        /// </summary>
        [Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true ), ValidateNotNullOrEmpty]
        public ZoneDomain[] Domain { get => domain; set => domain = value; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            foreach ( ZoneDomain current in Domain )
            {
                if ( ShouldProcess( current.Name ) )
                {
                    API.Server.V3.Task task = current.GetData().GetAcmeOrder( );
                    WriteObject( task.ID == Guid.Empty ? null : task );
                }
            }
        }
    }
}
