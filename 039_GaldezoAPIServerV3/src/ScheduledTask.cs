/*
 * Models a scheduled task with its name, type, enabled flag, run times, notifications, triggers
 * and free-form settings. Patch, delete and start go through the client and path from its Entity
 * base. Tasks and AuditingEvents return new wrappers over that same path on every read.
 */
namespace Galdezo.API.Server.V3
{
	using Galdezo.Rest;
	using global::System;
	using global::System.Collections.Generic;
	using global::System.Linq;

	[RestResource(Name = "Galdezo.Server.BLL.ScheduledTask", Type = RestResourceType.Entity)]
	public class ScheduledTask: Entity<Guid>
	{
		[RestProperty()]
		public String Name {
			get;
			set;
		}
		[RestProperty()]
		public String Type {
			get;
			set;
		}
		[RestProperty()]
		public Boolean Enabled {
			get;
			set;
		}
		[RestProperty()]
		public DateTime? LastRun {
			get;
			protected set;
		}
		[RestProperty()]
		public DateTime? NextRun {
			get;
			protected set;
		}
		[RestProperty()]
		public String Description {
			get;
			set;
		}
		[RestProperty()]
		public ScheduledTaskNotifications Notifications {
			get;
			set;
		}
		[RestProperty()]
		public ScheduledTaskTrigger[] Triggers {
			get;
			set;
		}
		/// <summary>
		/// Settings is an open string-to-object map, so its keys and value types are not checked
		/// here.
		/// </summary>
		[RestProperty()]
		public Dictionary<String, Object> Settings {
			get;
			set;
		}
		[RestProperty()]
		public EntityRef Source {
			get;
			protected set;
		}
		public Tasks Tasks {
			get
			{
				return new Tasks(client, path);
			}
		}
		public Events AuditingEvents {
			get
			{
				return new Events(client, path, EventKind.Auditing);
			}
		}
		public ScheduledTask()
			: base()
		{
		}
		public ScheduledTask(Guid id)
			: base(id)
		{
		}
		public ScheduledTask Patch(HashSet<String> changes)
		{
			return this.Patch(this, changes);
		}
		public ScheduledTask Patch(ScheduledTask data, HashSet<String> changes)
		{
			// Patch targets this task's own path, and ToArray throws ArgumentNullException when
			// changes is null.
			return this.client.Patch<ScheduledTask>(this.path, data, changes.ToArray());
		}
		public void Delete()
		{
			this.client.Delete(this.path);
		}
		public Task Start()
		{
			return client.Action<Task>(path + "/start", this.path + "/start");
		}
	}
}
