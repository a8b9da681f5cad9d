/*
 * Plain REST data types for a scheduled task's schedule and notifications. A trigger has a type,
 * an optional day or weekday, and an hour and minute. A notification block holds email settings.
 */
using System;
using Galdezo.Rest;

namespace Galdezo.API.Server.V3
{
	[RestResource]
	public class ScheduledTaskTrigger
	{
		[RestProperty]
		public ScheduledTaskTriggerType Type { get; set; }

		[RestProperty]
		public int? Day { get; set; }

		[RestProperty]
		public DayOfWeek? WeekDay { get; set; }

		[RestProperty]
		public int Hour { get; set; }

		[RestProperty]
		public int Minute { get; set; }

		public ScheduledTaskTrigger()
		{}
	}

	[RestResource]
	public class ScheduledTaskNotifications
	{
		/// <summary>
		/// Initialized so a new ScheduledTaskNotifications already has an email block, disabled and
		/// with no recipients, and Email.Enabled can be set without a null check.
		/// </summary>
		[RestProperty]
		public ScheduledTaskEmailNotification Email { get; set; } = new ScheduledTaskEmailNotification();

		public ScheduledTaskNotifications()
		{}
	}

	[RestResource]
	public class ScheduledTaskEmailNotification
	{
		[RestProperty]
		public bool Enabled { get; set; }

		[RestProperty]
		public string[] Recipients { get; set; } = new string[0];

		public ScheduledTaskEmailNotification()
		{}
	}
}
