/*
 * Gathers device collection IDs into a set over all ProcessRecord calls, whether they are passed
 * directly or read from piped DeviceCollection objects. Postprocess then sends one Wake request
 * per distinct collection and writes each result.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsLifecycle.Start, "GaldezoWakeDeviceCollection", DefaultParameterSetName = "ID")]
    [OutputType("Task")]
    public class StartWakeDeviceCollection : BaseCmdlet
    {
        [Parameter(Position = 0, ParameterSetName = "Device", ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Types.DeviceCollection[] DeviceCollection { get; set; }
        [Parameter(Position = 0, ParameterSetName = "ID", Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Guid[] ID { get; set; }

        /// <summary>
        /// A HashSet, so a collection piped twice is woken once.
        /// </summary>
        private readonly HashSet<Guid> wakeDeviceCollectionObjects = new HashSet<Guid>();

        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ID != null)
                foreach (var objectId in ID)
                    wakeDeviceCollectionObjects.Add(objectId);
            else if (DeviceCollection != null)
                foreach (var deviceCollectionObject in DeviceCollection)
                    wakeDeviceCollectionObjects.Add(deviceCollectionObject.ID);
        }

        protected override void Postprocess(GaldezoContext context)
        {
            // Each collection gets its own Wake call, so three distinct IDs give three calls and
            // three outputs; an empty set writes nothing.
            foreach (var objectId in wakeDeviceCollectionObjects)
                WriteObject(context.Root.DeviceCollections.Wake(objectId));
        }
    }
}
