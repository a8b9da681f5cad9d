/*
 * Collects device IDs into a set across every ProcessRecord call, whether they are given directly
 * or taken from piped Device objects. Postprocess then issues a single Wake request covering all
 * of them and writes the returned result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsLifecycle.Start, "GaldezoWakeDevice", DefaultParameterSetName = "ID")]
    [OutputType("Task")]
    public class StartWakeDevice : BaseCmdlet
    {
        [Parameter(Position = 0, ParameterSetName = "Device", ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Types.Device[] Device { get; set; }
        [Parameter(Position = 0, ParameterSetName = "ID", Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Guid[] ID { get; set; }

        /// <summary>
        /// Removes duplicates across pipeline input: piping devices A, B, A yields two IDs and one
        /// Wake call that covers both.
        /// </summary>
        private readonly HashSet<Guid> wakeDeviceObjects = new HashSet<Guid>();

        protected override void ProcessRecord(GaldezoContext context)
        {
            // ID is checked first; the two parameter sets are exclusive, so only one of ID and
            // Device is bound for a call.
            if (ID != null)
                foreach (var objectId in ID)
                    wakeDeviceObjects.Add(objectId);
            else if (Device != null)
                foreach (var deviceObject in Device)
                    wakeDeviceObjects.Add(deviceObject.ID);
        }

        protected override void Postprocess(GaldezoContext context)
        {
            // Nothing is sent when no ID was gathered.
            if (wakeDeviceObjects.Count > 0)
                WriteObject(context.Root.Devices.Wake(wakeDeviceObjects.ToArray()));
        }
    }
}
