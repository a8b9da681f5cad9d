/*
 * ScheduledTask is a Guid-keyed DataObject that holds one scheduled task's fields: identity and
 * parent, type and on/off flags, last and next run times, an optional target, and the settings,
 * notification and triggers strings. The properties only store and return values, without checks.
 * The two constructors set the starting state: New with a generated id, or ReadOnly with a given
 * one.
 */
using System;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
	public class ScheduledTask : DataObject<Guid>
	{
		private Guid parent;
		private string name;
		private string type;
		private bool enabled;
		private bool onDemand;
		private byte multiInstance;
		/// <summary>
		/// The nullable fields lastRun, lastRunTask, nextRun and target start as null, so a task
		/// that was never given these values reads back null rather than a default date or an empty
		/// Guid.
		/// </summary>
		private DateTime? lastRun;
		private Guid? lastRunTask;
		private DateTime? nextRun;
		private Guid? target;
		private string description;
		private string settings;
		private string notification;
		private string triggers;
		
		public Guid Parent
		{
			get { return parent; }
			set { parent = value; }
		}
		
		public string Name
		{
			get { return name; }
			set { name = value; }
		}
		
		public string Type
		{
			get { return type; }
			set { type = value; }
		}
		
		public bool Enabled
		{
			get { return enabled; }
			set { enabled = value; }
		}
		
		public bool OnDemand
		{
			get { return onDemand; }
			set { onDemand = value; }
		}
		
		public byte MultiInstance
		{
			get { return multiInstance; }
			set { multiInstance = value; }
		}
		
		public DateTime? LastRun
		{
			get { return lastRun; }
			set { lastRun = value; }
		}
		
		public Guid? LastRunTask
		{
			get { return lastRunTask; }
			set { lastRunTask = value; }
		}
		
		public DateTime? NextRun
		{
			get { return nextRun; }
			set { nextRun = value; }
		}
		
		public Guid? Target
		{
			get { return target; }
			set { target = value; }
		}
		
		public string Description
		{
			get { return description; }
			set { description = value; }
		}
		
		public string Settings
		{
			get { return settings; }
			set { settings = value; }
		}
		
		public string Notification
		{
			get { return notification; }
			set { notification = value; }
		}
		
		public string Triggers
		{
			get { return triggers; }
			set { triggers = value; }
		}
		
		public ScheduledTask() : base(DataObjectState.New, SequentialGuid.NewGuid())
		{
		}
		
		public ScheduledTask(Guid id) : base(DataObjectState.ReadOnly, id)
		{
		}
	}
}
