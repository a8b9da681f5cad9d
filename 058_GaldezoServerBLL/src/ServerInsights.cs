/*
 * Gathers per-server runtime data. ServerInsights holds one metric counter per measured kind for a
 * server, each fetched by MetricCounter.Instance for the server's ID and a metric type.
 * ServerTasks is a collection of one server's tasks, shared per server ID, that refuses creating
 * and deleting and reloads the tasks from the data layer through the task cache on each call.
 * InsightsSampleDataSet carries a sample size and a storage period as plain integers.
 */
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Json;
using Galdezo.Rest;
using System;
using System.Collections.Generic;

namespace Galdezo.Server.BLL
{
	[RestResource()]
	public class ServerInsights : EntityInsights
	{
		public MetricCounter WebRequests
		{
			get;

		}

		public MetricCounter RestRequests
		{
			get;

		}

		public MetricCounter BandwidthIn
		{
			get;
		}

		public MetricCounter BandwidthOut
		{
			get;
		}

		public MetricCounter AgentRefresh
		{
			get;
		}

		public MetricCounter AgentPing
		{
			get;
		}

		public ServerInsights(Guid entity) : base(EntityType.Server, entity)
		{
			this.WebRequests = MetricCounter.Instance(entity, MetricType.WebRequests);
			this.RestRequests = MetricCounter.Instance(entity, MetricType.RestRequests);
			this.BandwidthIn = MetricCounter.Instance(entity, MetricType.BandwidthIn);
			this.BandwidthOut = MetricCounter.Instance(entity, MetricType.BandwidthOut);
			this.AgentRefresh = MetricCounter.Instance(entity, MetricType.AgentRefresh);
			this.AgentPing = MetricCounter.Instance(entity, MetricType.AgentPing);
		}
	}

	public class ServerTasks : EntityCollection<Guid, Task>
	{
		readonly Guid server;

		/// <summary>
		/// Resolves the server on each access with the current context's elevated form, or with
		/// null when there is no current context, and allows cache reads and writes.
		/// </summary>
		public override IEntity Parent => Entities.Get<Server>(EnvironmentContext.Current?.Elevated, this.server, CacheBehavior.Default, CacheAccess.ReadWrite);

		private ServerTasks(Guid server)
		{
			this.server = server;
		}

		internal static ServerTasks Instance(Guid server)
		{
			// One ServerTasks per server ID: it is created on the first request and the same
			// instance is returned afterwards.
			return Singleton<Guid, ServerTasks>.Instance(server, (_) => new ServerTasks(server));
		}

		protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
		{
			// Create and Delete are always refused, so tasks cannot be added or removed through
			// this collection. Other actions go to the base check.
			switch (action)
			{
				case "Create":
				case "Delete":
					break;

				default:
					return base.IsAuthorized(environment, action);
			}

			return false;
		}

		public override Task Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			// There is no direct lookup. The server's full task list is loaded and scanned, and an
			// unknown id returns null.
			foreach(var t in Tasks.TaskCache.List(DAL.Tasks.ListByServer(server, behavior, access)))
			{
				if (t.ID.Equals(id))
					return t;
			}

			return null;
		}

		public override IEnumerable<Task> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			// Lazy: the data layer is queried when enumeration starts, not when List is called.
			foreach(var t in Tasks.TaskCache.List(DAL.Tasks.ListByServer(server, behavior, access)))
			{
				yield return t;
			}
		}
	}

	[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
	[RestResource()]
	public class InsightsSampleDataSet
	{
		public int SampleSize { get; set; }

		public int StoredFor { get; set; }
	}
}
