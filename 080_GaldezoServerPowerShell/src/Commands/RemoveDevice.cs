/*
 * Deletes each given device by ID from the context root after a confirmation by name for each
 * device. Devices can be piped in, one per ProcessRecord call, or passed as an array that is
 * looped through in one call.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Remove, "GaldezoDevice", SupportsShouldProcess = true)]
    public class RemoveDevice : BaseCmdlet
    {
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Device[] Device { get; set; }

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (Device device in Device)
            {
                if (ShouldProcess(device.Name)) context.Root.Devices.Delete(device.ID);
            }
        }
    }
}
