using System;

namespace Galdezo.API.Server
{
    /// <summary>
    /// #enum:ScheduleType
    /// #type:enum
    /// #layout:standard
    /// #description:Type of schedule
    /// #parent:Galdezo.API.Server.Model
    /// </summary>
    public enum ScheduleType
    {
        /// <summary>None</summary>
        None,
        /// <summary>Daily</summary>
        Daily,
        /// <summary>Weekly</summary>
        Weekly,
        /// <summary>Once</summary>
        Once,
        /// <summary>Interval</summary>
        Interval
    }
}
