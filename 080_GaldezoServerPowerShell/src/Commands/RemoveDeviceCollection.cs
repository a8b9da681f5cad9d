/*
 * Deletes device collections from the context root's DeviceCollections by ID, and each one is
 * confirmed by name through ShouldProcess.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [ Cmdlet( "Remove", "GaldezoDeviceCollection", SupportsShouldProcess = true ) ]
    public class RemoveDeviceCollection :BaseCmdlet
    {
        /// <summary>
        /// ValidateNotNullOrEmpty rejects a null or empty array. Piped collections usually bind one
        /// per ProcessRecord call, while an array argument is handled in one call.
        /// </summary>
        [ Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true ) ]
        [ ValidateNotNullOrEmpty ]
        public DeviceCollection[] DeviceCollection { get; set; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            foreach( var deviceCollection in this.DeviceCollection )
            {
                if( this.ShouldProcess( deviceCollection.Name ) )
                {
                    context.Root.DeviceCollections.Delete( deviceCollection.ID );
                }
            }
        }
    }
}
