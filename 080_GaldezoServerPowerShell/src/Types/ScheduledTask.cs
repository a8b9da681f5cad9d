/*
 * Wraps an API scheduled task with a Guid ID, forwarding its run times, triggers, notifications
 * and other fields from the wrapped object. GetData returns that object for commands that change
 * it.
 */
using System;
using APIScheduledTask = Galdezo.API.Server.V3.ScheduledTask;

namespace Galdezo.Server.PowerShell.Types
{
    public class ScheduledTask : Entity<Guid>
    {
        private readonly APIScheduledTask _data;

        public string Name => _data.Name;

        public string Type => _data.Type;

        public DateTime? LastRun => _data.LastRun;

        public DateTime? NextRun => _data.NextRun;

        /// <summary>
        /// ToHashtable runs on every read of Settings; the result is not stored in this wrapper.
        /// </summary>
        public System.Collections.Hashtable Settings => ToHashtable(_data.Settings);

        public API.Server.V3.ScheduledTaskNotifications Notifications => _data.Notifications;

        public API.Server.V3.ScheduledTaskTrigger[] Triggers => _data.Triggers;

        public string Description => _data.Description;

        public bool Enabled => _data.Enabled;

        internal ScheduledTask(APIScheduledTask data) : base(data.ID)
        {
            _data = data;
        }

        internal APIScheduledTask GetData()
        {
            return _data;
        }
    }
}
