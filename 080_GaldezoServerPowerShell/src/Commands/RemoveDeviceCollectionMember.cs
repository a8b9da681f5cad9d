/*
 * Detaches devices from a single device collection by removing each device's serialization object
 * from the Members list of the collection's serialization object. Nothing is deleted from the
 * context root, and each device is confirmed by name through ShouldProcess.
 */
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [ Cmdlet( "Remove", "GaldezoDeviceCollectionMember", SupportsShouldProcess = true ) ]
    public class RemoveDeviceCollectionMember :BaseCmdlet
    {
        [ Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true ) ]
        [ ValidateNotNull ]
        public DeviceCollection DeviceCollection { get; set; }

        /// <summary>
        /// Can be filled from a Device property on the piped object, or given by position or name.
        /// </summary>
        [ Parameter( Position = 1, ValueFromPipelineByPropertyName = true, Mandatory = true ) ]
        [ ValidateNotNull ]
        public Device[] Device { get; set; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            foreach( var deviceCollectionMember in this.Device )
            {
                if( this.ShouldProcess( deviceCollectionMember.Name ) )
                {
                    // The removal goes through the collection's serialization object rather than
                    // through the context root.
                    this.DeviceCollection.ReleaseSerializationObject().Members.Remove( deviceCollectionMember.ReleaseSerializationObject() );
                }
            }
        }
    }
}
