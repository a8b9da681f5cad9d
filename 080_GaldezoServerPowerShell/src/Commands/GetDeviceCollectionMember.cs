/*
 * For each device collection received, whether bound directly or from the pipeline, writes the
 * collection's member devices one by one.
 */
using Galdezo.Server.PowerShell.Types;
using System.Collections.Generic;

using PS = System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    [PS::Cmdlet(PS::VerbsCommon.Get, nounName: "GaldezoDeviceCollectionMember")]
    [PS::OutputType("Device")]
    public class GetDeviceCollectionMember : BaseCmdlet
    {
        [PS::Parameter(Position = 0, ParameterSetName = "DeviceCollection", ValueFromPipeline = true, Mandatory = true)]
        [PS::ValidateNotNullOrEmpty]
        public DeviceCollection[] DeviceCollection { get; set; }

        protected override void ProcessRecord(GaldezoContext context)
        {
            // Several collections can arrive in one array; their members are written in sequence,
            // and a device that belongs to more than one collection is written once per
            // collection.
            foreach (var dc in DeviceCollection)
            {
                WriteObject(dc.ReleaseSerializationObject().Members.List(), true);
            }
        }
    }
}
