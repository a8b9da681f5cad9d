/*
 * Applies one partial update to each scheduled task passed in or piped. Every settable property
 * writes into a shared ScheduledTask patch and adds its name to propertiesToUpdate, so Patch only
 * touches the fields the caller bound. For example, passing only -Enabled $false sends a mask
 * containing just "Enabled". Settings is exchanged as a Hashtable with PowerShell and stored as a
 * dictionary in the patch. Each task is confirmed with ShouldProcess before it is patched, and the
 * patched result is written out.
 */
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Set, "GaldezoScheduledTask", SupportsShouldProcess = true)]
    [OutputType(nameof(ScheduledTask))]
    public class SetScheduledTask : BaseCmdlet
    {
        /// <summary>
        /// The patch and mask are filled during parameter binding, before this runs, and the same
        /// pair is applied to every task.
        /// </summary>
        protected override void ProcessRecord(GaldezoContext context)
        {
            // Update scheduled tasks
            foreach (Types.ScheduledTask task in ScheduledTask)
                if (ShouldProcess(task.Name))
                    WriteObject(task.GetData().Patch(patch, propertiesToUpdate));
        }

        // Scheduled tasks to update
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public Types.ScheduledTask[] ScheduledTask { get; set; }

        // Gets or sets the name of the object
        [Parameter]
        [ValidateNotNullOrEmpty]
        public string Name
        {
            get { return patch.Name; }
            set
            {
                patch.Name = value;
                propertiesToUpdate.Add("Name");
            }
        }

        // Gets or sets a value indicating whether the object is enabled
        [Parameter]
        public bool Enabled
        {
            get { return patch.Enabled; }
            set
            {
                // Because Enabled only enters the mask when it is bound, the default false of an
                // untouched patch is never sent by itself.
                patch.Enabled = value;
                propertiesToUpdate.Add("Enabled");
            }
        }

        // Gets or sets a description of the object
        [Parameter]
        public string Description
        {
            get { return patch.Description; }
            set
            {
                patch.Description = value;
                propertiesToUpdate.Add("Description");
            }
        }

        // Gets or sets the triggers
        [Parameter]
        [ValidateNotNull]
        public ScheduledTaskTrigger[] Triggers
        {
            get { return patch.Triggers; }
            set
            {
                patch.Triggers = value;
                propertiesToUpdate.Add("Triggers");
            }
        }

        // Gets or sets the notifications
        [Parameter]
        [ValidateNotNull]
        public ScheduledTaskNotifications Notifications
        {
            get { return patch.Notifications; }
            set
            {
                patch.Notifications = value;
                propertiesToUpdate.Add("Notifications");
            }
        }

        // Gets or sets the settings
        [Parameter]
        public Hashtable Settings
        {
            // Settings lives in the patch in API dictionary form, and the getter converts it back
            // to a Hashtable through the Entity helper.
            get { return Types.Entity.ToHashtable(patch.Settings); }
            set
            {
                // The setter converts the caller's Hashtable into the dictionary form the API
                // patch holds.
                patch.Settings = Types.Entity.ToDictionary(value);
                propertiesToUpdate.Add("Settings");
            }
        }

        /// <summary>
        /// Names of bound properties, passed alongside the patch so the update is limited to them.
        /// Repeated bindings of the same parameter add the name only once.
        /// </summary>
        private readonly HashSet<string> propertiesToUpdate = new HashSet<string>();
        private readonly API.Server.V3.ScheduledTask patch = new API.Server.V3.ScheduledTask();
    }
}
