using System;
using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// A scheduled trigger.
    /// </summary>
    [RestResource]
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ScheduledTaskTrigger
    {
        /// <summary>
        /// Gets or sets the type of trigger.
        /// </summary>
        [RestProperty]
        public ScheduledTaskTriggerType Type { get; set; }

        /// <summary>
        /// Gets or sets the day of the week (for weekly tasks).
        /// </summary>
        [RestProperty]
        public DayOfWeek? WeekDay { get; set; }

        /// <summary>
        /// Gets or sets the day of the month (for monthly tasks).
        /// </summary>
        [RestProperty]
        public int? Day { get; set; }

        /// <summary>
        /// Gets or sets the hour (24 hour format).
        /// </summary>
        [RestProperty]
        public int Hour { get; set; }

        /// <summary>
        /// Gets or sets the minute past the hour (0-59).
        /// </summary>
        [RestProperty]
        public int Minute { get; set; }
    }

    /// <summary>
    /// Scheduled triggers for a scheduled task.
    /// </summary>
    [RestResource]
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ScheduledTaskTriggers
    {
        /// <summary>
        /// Gets or sets the triggers to fire.
        /// </summary>
        [RestProperty]
        public ScheduledTaskTrigger[] Triggers { get; set; } = new ScheduledTaskTrigger[0];
    }
}
