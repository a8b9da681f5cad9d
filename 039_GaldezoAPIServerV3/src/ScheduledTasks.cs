/*
 * Wraps the scheduled-task endpoints under a parent path. Each call builds a URL from the
 * '/scheduledtasks' base fixed at construction and passes it, with any payload, to the shared
 * RestClient. Item calls append the task's Guid in its default hyphenated form, and Start appends
 * '/start' after that.
 */
namespace Galdezo.API.Server.V3
{
	using Galdezo.Rest;
	using global::System;
	using global::System.Collections.Generic;
	using global::System.Linq;

	public class ScheduledTasks
	{
		private readonly RestClient client;
		private readonly String path;
		internal ScheduledTasks(RestClient client, String parent)
		{
			this.client = client;
			path = parent + "/scheduledtasks";
		}
		public ScheduledTask Create(ScheduledTask data)
		{
			return client.Create<ScheduledTask>(path, data);
		}
		public ScheduledTask Get(Guid id)
		{
			return client.Get<ScheduledTask>(this.path + "/" + id);
		}
		public IEnumerable<ScheduledTask> List()
		{
			return client.List<ScheduledTask>(path);
		}
		public IEnumerable<ScheduledTask> List(IDictionary<String, Object> parameters)
		{
			return client.List<ScheduledTask>(this.client.ConstructPath(path, parameters));
		}
		public ScheduledTask Patch(ScheduledTask data, HashSet<String> changes)
		{
			// Targets data.ID, so a null data throws NullReferenceException before any request is
			// made.
			return Patch(data.ID, data, changes);
		}
		public ScheduledTask Patch(Guid id, ScheduledTask data, HashSet<String> changes)
		{
			return this.client.Patch<ScheduledTask>(this.path + "/" + id, data, changes.ToArray());
		}
		public void Delete(Guid id)
		{
			this.client.Delete(this.path + "/" + id);
		}

		public Task Start(Guid id)
		{
			return client.Action<Task>(path + "/" + id + "/start", path + "/" + id + "/start");
		}
	}
}
