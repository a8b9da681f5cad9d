/*
 * Handles events scoped to a parent zone. Each Events instance is a filter over one parent plus an
 * optional source, target and identity, and it reads events through a shared entity cache with
 * authorization checks. Writes are not immediate: both Add methods hand events to the nested
 * static Writer, which buffers them in memory and, on a one-shot timer re-armed at each run, swaps
 * out the buffer and bulk-inserts it. Initialize must run before events are recorded, because it
 * sets the data connection and starts the Writer; while the Writer is stopped, queued events are
 * discarded. Flush forces a write and Stop halts the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.Rest;
using Galdezo.Server.DAL;
using Event = Galdezo.Server.BLL.Event;

namespace Galdezo.Server.BLL
{
    public class Events : EntitySet<Guid, Event>
    {
        private static readonly EntityCache<Guid, Galdezo.Server.DAL.Event, Event> EventCache = new EntityCache<Guid, Galdezo.Server.DAL.Event, Event>(1800, 256);

        private readonly Guid _parent;
        private readonly Guid? _source;
        private readonly Guid? _target;
        private readonly string _identity;

        /// <summary>
        /// The key joins the four filter values with char.MaxValue and writes absent values as
        /// empty strings. For parent P, no source, target T and identity "x" the key is P,
        /// separator, separator, T, separator, x, so each field keeps its position.
        /// </summary>
        internal static Events Filter(Guid parent, Guid? source, Guid? target, string identity)
            => Singleton<string, Events>.Instance($"{parent}{char.MaxValue}{(source.HasValue ? source.ToString() : "")}{char.MaxValue}{(target.HasValue ? target.ToString() : "")}{char.MaxValue}{(identity ?? "")}", key => new Events(parent, source, target, identity));

        /// <summary>
        /// The parent zone is loaded with the elevated form of the current context, so the caller's
        /// own permissions do not apply; with no current context, null is passed.
        /// </summary>
        protected override IEntity Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, _parent, CacheBehavior.Default, CacheAccess.Read);

        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            // Deleting events is refused for everyone. The comparison is ordinal and
            // case-sensitive.
            if (action.Equals("delete"))
                return false;

            return base.IsAuthorized(environment, action);
        }

        private Events(Guid parent, Guid? source, Guid? target, string identity)
        {
            _parent = parent;
            _source = source;
            _target = target;
            _identity = identity;
        }

        public static void Initialize()
        {
            using (new CacheScope(CacheBehavior.Bypass, CacheAccess.Read, QueryOptions.None))
            {
                // Settings are read with the cache bypassed so that the stored values are used.
                var connection = Database.System.Settings.GetValue<string>("galdezo.events", CacheBehavior.Bypass);

                // A blank or whitespace-only setting clears the separate events connection.
                if (string.IsNullOrWhiteSpace(connection))
                    Galdezo.Server.DAL.Events.Connection = null;
                else
                {
                    var replicaSupport = Database.System.Settings.GetValue<bool>("galdezo.events.replica.enable", CacheBehavior.Bypass);

                    Galdezo.Server.DAL.Events.Connection = new DatabaseConnection(connection, Galdezo.DAL.Database.Credential) { ReadOnlyReplicaSupport = replicaSupport };
                }
            }

            // The Writer is started only after the connection is configured; events queued before
            // this point are dropped.
            Writer.Start();
        }

        internal void Add(List<Event> events)
        {
            if (events.Count == 0)
                return;

            // Each event's ParentID is overwritten with this set's parent before queueing, which
            // changes the caller's objects.
            for (var i = 0; i < events.Count; i++)
                events[i].ParentID = _parent;

            Writer.Queue(events);
        }

        public void Add(Guid source, string identity, EventType type, EventStatus status, Guid? target = null, Dictionary<string, object> details = null)
        {
            // This builds a data object directly. Type and status are stored as bytes, details as
            // JSON text or null, and the timestamp is UTC at call time rather than at write time.
            Writer.Queue(new Galdezo.Server.DAL.Event
            {
                Parent = _parent,
                Source = source,
                Identity = identity,
                Type = (byte)type,
                Status = (byte)status,
                Target = target,
                Details = (details != null ? JsonSerializer.ToString(details) : null),
                CreatedAt = DateTime.UtcNow
            });
        }

        internal static Event GetInstance(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default)
        {
            var result = EventCache.Get(DAL.Events.Get(id, behavior));

            if (result == null)
                return null;

            // Unlike Get, this makes no parent check and tests the "read" action. A missing event
            // returns null and a denied one throws.
            if (!result.Authorized(context, "read"))
                throw new RestAccessDeniedException();

            return result;
        }

        public override Event Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            var result = EventCache.Get(Galdezo.Server.DAL.Events.Get(id, behavior));

            if (result == null)
                return null;

            // An event that belongs to another parent is reported as not found rather than denied.
            if (!result.ParentID.Equals(_parent))
                return null;

            if (!result.Authorized(context, "get"))
                throw new RestAccessDeniedException();

            return result;
        }

        public override IEnumerable<Event> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // As an iterator this runs lazily, so nothing is fetched until enumeration starts. A
            // Bypass behavior is passed to the data layer as Fresh.
            CacheScope.Process(ref behavior);

            foreach (var result in Authorized(context, "list", EventCache.List(Galdezo.Server.DAL.Events.List(_parent, _source, _target, _identity, (behavior == CacheBehavior.Bypass ? CacheBehavior.Fresh : behavior)))))
                yield return result;
        }

        public IEnumerable<Event> List(EnvironmentContext context, DateTime? from = null, DateTime? to = null, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            CacheScope.Process(ref behavior);

            // Works like the other List, with an optional time range handed to the data layer.
            foreach (var result in Authorized(context, "list", EventCache.List(Galdezo.Server.DAL.Events.List(_parent, _source, _target, _identity, from, to, (behavior == CacheBehavior.Bypass ? CacheBehavior.Fresh : behavior)))))
                yield return result;
        }

        internal static void CleanAll(int days)
        {
            Galdezo.Server.DAL.Events.Clean(days);

            // Unparented events are cleaned only when no separate events connection is configured.
            if (Galdezo.Server.DAL.Events.Connection != null)
                return;

            Galdezo.Server.DAL.Events.CleanUnparented();
        }

        public void Clean(int days)
        {
            // Removes old events for this parent only.
            Galdezo.Server.DAL.Events.Clean(days, _parent);
        }

        public static void Flush()
        {
            Writer.Flush();
        }

        public static void Stop()
        {
            Writer.Stop();
        }

        internal static class Writer
        {
            private static bool _started = false;
            /// <summary>
            /// The flush interval is ten seconds; timer runs are aligned to it through RoundUp.
            /// </summary>
            private static TimeSpan _interval = new TimeSpan(0, 0, 10);
            private static readonly object _sync = new object();
            /// <summary>
            /// The timer is created disarmed with an infinite due time. Start arms it, and each
            /// Process run re-arms it as a one-shot.
            /// </summary>
            private static readonly Timer _timer = new Timer(Process, null, Timeout.Infinite, Timeout.Infinite);
            /// <summary>
            /// Holds the pending data events and is only touched under _sync; Process replaces it
            /// with a fresh list.
            /// </summary>
            private static List<Galdezo.Server.DAL.Event> _events = new List<Galdezo.Server.DAL.Event>(256);

            internal static void Flush()
            {
                // Runs a write on the calling thread, which also re-arms the timer from the
                // current time.
                Process(null);
            }

            internal static void Start()
            {
                lock (_sync)
                {
                    var now = DateTime.UtcNow;
                    _started = true;
                    // The first run is scheduled for the gap between now and now rounded up to the
                    // interval, so runs fall on interval boundaries.
                    _timer.Change((int)(now.RoundUp(_interval) - now).TotalMilliseconds, Timeout.Infinite);
                }
            }

            internal static void Stop()
            {
                lock (_sync)
                {
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                    _started = false;
                }
            }

            private static void Process(object sender)
            {
                var events = new List<Galdezo.Server.DAL.Event>(256);
                var now = DateTime.UtcNow;
                var waitTime = 0;

                // The delay is computed before taking the lock. The timer is re-armed inside the
                // lock on every run, even when nothing is pending.
                waitTime = (int)(now.RoundUp(_interval) - now).TotalMilliseconds;

                lock (_sync)
                {
                    // Swapping the lists under the lock keeps the lock short: new Queue calls fill
                    // the fresh list while this batch is written outside the lock.
                    var current = _events;
                    _events = events;
                    events = current;
                    _timer.Change(waitTime, Timeout.Infinite);
                }

                if (events.Count == 0)
                    return;

                try
                {
                    var entries = new Galdezo.Server.DAL.Event[events.Count];

                    for (var i = 0; i < events.Count; i++)
                        entries[i] = events[i];

                    // On failure the exception is logged and the batch is not put back into the
                    // buffer.
                    DAL.Events.AddBulk(entries);
                }
                catch (Exception ex)
                {
                    LogManager.Write(LogLevel.Error, ex);
                }
            }

            internal static void Queue(Galdezo.Server.DAL.Event _event)
            {
                // _started is read outside the lock; events that arrive while the Writer is
                // stopped are ignored.
                if (_started == false)
                    return;

                lock (_sync)
                {
                    _events.Add(_event);
                }
            }

            internal static void Queue(IEnumerable<Event> events)
            {
                if (_started == false)
                    return;

                lock (_sync)
                {
                    // Each business event is queued as its DataObject, all inside a single lock.
                    foreach (Event @event in events)
                        _events.Add(@event.DataObject);
                }
            }
        }
    }
}
