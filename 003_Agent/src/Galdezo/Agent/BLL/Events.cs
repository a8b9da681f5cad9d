/*
 * Manages the events of one zone. Publishing builds an Event that carries the caller's user id,
 * stamps it with this zone's id and commits it only when events are enabled. Get and List read
 * records through the data layer and an entity cache, then check authorization. A one-shot timer
 * fetches pending records, converts them to API events, pushes them to the zone server and marks
 * them as sent or failed. The timer is re-armed only after each run finishes, so runs never
 * overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Galdezo.API.ServerAgent.V1;
using Galdezo.Cache;
using Galdezo.Logger;
using ApiEvent = Galdezo.API.ServerAgent.V1.Event;

namespace Galdezo.Agent.BLL
{
	public sealed class Events : EntitySet<Guid, Event>
	{
		private readonly Zone          zone;
		private readonly Timer         timer;

		public override Entity Parent => zone;

		private readonly EntityCache<Guid, DAL.Event, Event> cache = new EntityCache<Guid, DAL.Event, Event>();

		internal Events(Zone parent)
		{
			zone = parent;

			// Initial delay is the configured interval, with a minimum of 15 seconds.
			timer = new Timer(OnTimer, null, Math.Max(15, Config.Configuration.Zone.Events.Interval) * 1000, Timeout.Infinite);
		}

		internal void Publish(EnvironmentContextToken context, EventType type, EventStatus status, params Guid[] entities)
		{
			PublishWithDetails(context, type, status, null, entities);
		}

		internal void PublishWithDetails(EnvironmentContextToken context, EventType type, EventStatus status, Dictionary<string, object> details, params Guid[] entities)
		{
			// Identity is null when the context has no workspace or no user.
			Add(context, new Event
			{
				Details    = details,
				Entities   = new List<Guid>(entities),
				Identity   = context.Workspace?.User?.ID,
				Type       = type,
				Status     = status
			});
		}

		public override void Add(EnvironmentContextToken context, Event entity)
		{
			// A preset ParentId is rejected even when it equals this zone's own id.
			if (!entity.ParentId.Equals(Guid.Empty))
				throw new ArgumentException("Children of individual zones cannot contain references other zones or are zoneless.", nameof(entity));

			entity.ParentId = zone.ID;

			// With events disabled, the entity is still stamped with the zone id but is never
			// committed, so it is dropped without error.
			if (!Config.Configuration.Zone.Events.Enabled)
				return;

			entity.Commit(context);
		}

		public override Event Get(EnvironmentContextToken context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			// When no entity results, null is returned before any authorization check. An existing
			// event the caller may not see throws instead.
			Event entity = cache.Get(DAL.Events.Get(zone.ID, id, behavior, access));

			if (entity == null)
				return null;

			if (!entity.Authorized(context, StringDecoder.DecodeString("", 58681)))
				throw new Rest.RestAccessDeniedException();

			return entity;
		}

		public override IEnumerable<Event> List(EnvironmentContextToken context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			// Unlike Get, List skips unauthorized events instead of throwing.
			foreach (Event entity in cache.GetMany(DAL.Events.List(zone.ID, behavior, access)))
				if (entity.Authorized(context, StringDecoder.DecodeString("", 61358)))
					yield return entity;
		}

		private void OnTimer(object state)
		{
			// Prevent overlapping executions.
			lock (timer)
				timer.Change(Timeout.Infinite, Timeout.Infinite);

			try
			{
				// Returning here still runs the finally block, so the timer keeps re-arming itself
				// and re-reads the configuration on each run. An interval of 0 stops delivery but
				// still re-arms the timer at 15 seconds.
				if (!Config.Configuration.Zone.Events.Enabled || Config.Configuration.Zone.Events.Interval == 0)
					return;

				if (!zone.ZoneServer.Available)
					return;

				// The fetch is materialized once so the same set is both pushed and marked.
				ApiEvent[] events = GetPendingEvents().ToArray();

				if (events.Length == 0)
					return;

				try
				{
					((Rpc.IPrimaryServerEvents)zone.ZoneServer).Push(events);
					MarkSent(events, false);
				}
				catch (Exception ex)
				{
					// Any exception, including one thrown by the success-path MarkSent, marks the
					// same records as failed and logs a warning instead of propagating.
					MarkSent(events, true);
					LogManager.Write(LogLevel.Warning, $"Could not deliver synchronization event to zone: {ex}");
				}
			}
			finally
			{
				// For example, an interval of 10 gives Max(15, 10) = 15, so the timer fires again
				// after 15000 ms, while an interval of 60 gives 60000 ms.
				lock (timer)
					timer.Change(Math.Max(15, Config.Configuration.Zone.Events.Interval) * 1000, Timeout.Infinite);
			}
		}

		internal IEnumerable<ApiEvent> GetPendingEvents()
		{
			// Type and status integers are converted to their enum names as strings.
			foreach (DAL.Event entry in DAL.Events.Fetch(zone.ID))
				yield return new ApiEvent
				{
					ID      = entry.ID,
					Type    = ((EventType) entry.Type).ToString(),
					Status  = ((EventStatus) entry.Status).ToString(),
					CreatedAt = entry.CreatedAt,

					Details = entry.Details,
					Identity= entry.Identity,
					Entities= entry.Entities
				};
		}

		internal void MarkSent(ICollection<ApiEvent> events, bool failed)
		{
			List<Guid> update = new List<Guid>(events.Count);

			foreach (ApiEvent entry in events)
				update.Add(entry.ID);

			// Only the record ids are passed on, in a single batch update.
			DAL.Events.UpdateSent(update, failed);
		}
	}
}
