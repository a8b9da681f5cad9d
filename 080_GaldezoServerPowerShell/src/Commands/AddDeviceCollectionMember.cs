using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// Adds a device to a device collection.
    /// </summary>
    [Cmdlet( VerbsCommon.Add, "GaldezoDeviceCollectionMember", SupportsShouldProcess = true )]
    public class AddDeviceCollectionMember : BaseCmdlet
    {
        private DeviceCollection deviceCollection;
        private Device[] device;

        /// <summary>
        /// Specifies the type of device collection to add this device to.
        /// </summary>
        [Parameter( Position = 0, ValueFromPipeline = true, Mandatory = true ), ValidateNotNull]
        public DeviceCollection DeviceCollection { get => deviceCollection; set => deviceCollection = value; }

        /// <summary>
        /// Specifies the type of device to add to this device collection.
        /// </summary>
        [Parameter( Position = 1, ValueFromPipelineByPropertyName = true, Mandatory = true ), ValidateNotNull]
        public Device[] Device { get => device; set => device = value; }

        protected override void ProcessRecord( GaldezoContext context )
        {
            foreach ( Device current in Device )
            {
                if ( ShouldProcess( current.Name ) )
                    DeviceCollection.ReleaseSerializationObject().Members.Add( current.ReleaseSerializationObject() );
            }
        }
    }
}
