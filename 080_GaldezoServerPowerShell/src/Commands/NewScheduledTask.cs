/*
 * Creates a scheduled task under the context root from the bound parameters and writes the created
 * task to the pipeline. Every parameter reads and writes through one request object, so values are
 * held in API form as soon as they are bound. ProcessRecord only asks for confirmation by task
 * name and then sends that object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using ScheduledTask = Galdezo.API.Server.V3.ScheduledTask;
using Entity = Galdezo.Server.PowerShell.Types.Entity;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.New, "GaldezoScheduledTask", SupportsShouldProcess = true), OutputType("ScheduledTask")]
    public class NewScheduledTask : BaseCmdlet
    {
        /// <summary>
        /// By default a task is enabled, has an empty notifications object and has no triggers.
        /// Triggers and Notifications are therefore non-null even when those parameters are
        /// omitted, and ValidateNotNull stops a bound null from replacing them.
        /// </summary>
        readonly ScheduledTask internalObject = new ScheduledTask
        {
            Enabled = true,
            Notifications = new ScheduledTaskNotifications(),
            Triggers = new ScheduledTaskTrigger[0]
        };
        
        [Parameter(Position = 0, Mandatory = true), ValidateNotNullOrEmpty]
        public string Name { get { return internalObject.Name; } set { internalObject.Name = value; } }

        [Parameter(Position = 1, Mandatory = true), ValidateNotNullOrEmpty]
        public string Type { get { return internalObject.Type; } set { internalObject.Type = value; } }

        [Parameter, ValidateNotNull]
        public ScheduledTaskTrigger[] Triggers { get { return internalObject.Triggers; } set { internalObject.Triggers = value; } }

        [Parameter, ValidateNotNull]
        public ScheduledTaskNotifications Notifications { get { return internalObject.Notifications; } set { internalObject.Notifications = value; } }

        [Parameter]
        public string Description { get { return internalObject.Description; } set { internalObject.Description = value; } }

        [Parameter]
        public bool Enabled { get { return internalObject.Enabled; } set { internalObject.Enabled = value; } }

        /// <summary>
        /// Settings are held as a dictionary and converted to and from a Hashtable by the Entity
        /// helpers on every set and get.
        /// </summary>
        [Parameter]
        public Hashtable Settings { get { return Entity.ToHashtable(internalObject.Settings); } set { internalObject.Settings = Entity.ToDictionary(value); } }

        protected override void ProcessRecord(GaldezoContext context)
        {
            if (ShouldProcess(internalObject.Name)) WriteObject(context.Root.ScheduledTasks.Create(internalObject));
        }
    }
}
