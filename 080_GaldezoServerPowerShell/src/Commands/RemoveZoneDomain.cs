/*
 * Deletes each given zone domain by calling Delete on its underlying data object, once
 * ShouldProcess confirms it by name.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// Deletes a zone domain instance.
    /// </summary>
    [Cmdlet( VerbsCommon.Remove, "GaldezoZoneDomain", SupportsShouldProcess = true )]
    public class RemoveZoneDomain : BaseCmdlet
    {
        private ZoneDomain[] domain;

        /// <summary>
        /// Specifies the domain to delete.
        /// </summary>
        [Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true ), ValidateNotNullOrEmpty]
        public ZoneDomain[] Domain { get => domain; set => domain = value; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            // Every element of Domain is confirmed and deleted separately, so declining one under
            // -Confirm still lets the others proceed.
            foreach ( ZoneDomain current in Domain )
            {
                if ( ShouldProcess( current.Name ) )
                    current.GetData().Delete( );
            }
        }
    }
}
