/*
 * Runs background tasks and gives per-parent access to them. A static worker thread, started by
 * Start, loops until Stop, fetching pending tasks from the database for this server and starting
 * them within configured concurrency and per-type limits. Tasks that are running stay in the
 * shared concurrent list until they report completion. Instances, built through Create(ids),
 * filter Get and List to tasks whose parent is among those ids and create new tasks under the
 * first id. DAL rows become BLL task objects through the registered plugin classes, keyed by
 * lowercased class name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.Rest;
using Galdezo.Server.Config;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	public class Tasks : EntitySet<Guid, Task>
	{
		private static readonly Thread worker;
		private static readonly EventWaitHandle signaled;
		private static readonly EventWaitHandle stopped;
		private static readonly List<Task> concurrent;
		/// <summary>
		/// First id passed to Create; it becomes Parent of new tasks and scopes Clean.
		/// </summary>
		private readonly Guid parent;
		/// <summary>
		/// All ids passed to Create; Get and List only return tasks whose parent is in this set.
		/// </summary>
		private readonly HashSet<Guid> prefetch;
		/// <summary>
		/// Registered task classes keyed by lowercased type name; FetchPending and Create(DAL task)
		/// both rely on this key form.
		/// </summary>
		private static readonly Dictionary<string, Type> classes;
		/// <summary>
		/// Lowercased names of task classes marked internal, passed separately to the DAL fetch.
		/// </summary>
		private static readonly string[] selfClasses;

		internal static readonly EntityCache<Guid, Galdezo.Server.DAL.Task, Task> TaskCache;

		internal static Tasks Create(Guid[] ids)
		{
			// The instance is keyed by ids[0]; the delegate builds a set from all the ids.
			return Galdezo.Common.Singleton<Guid, Tasks>.Instance(ids[0], delegate { return new Tasks(ids); });
		}

		protected override IEntity Parent => Entities.Get(EnvironmentContext.Current?.Elevated, parent, CacheBehavior.Default, CacheAccess.Read);

		private Tasks(Guid[] ids)
		{
			parent = ids[0];
			prefetch = new HashSet<Guid>(ids);
		}

		static Tasks()
		{
			worker = new Thread(Work);
			signaled = new EventWaitHandle(false, EventResetMode.ManualReset);
			stopped = new EventWaitHandle(false, EventResetMode.ManualReset);
			concurrent = new List<Task>(8);

			classes = new Dictionary<string, Type>(16);
			selfClasses = Array.Empty<string>();

			TaskCache = new EntityCache<Guid, Galdezo.Server.DAL.Task, Task>(4 * 60 * 60, 256, Create);

			var self = new HashSet<string>();
			foreach (var type in PluginSystem.GetClasses(typeof(Task), true))
			{
				// Two plugin classes whose names differ only in case make Add throw, which fails
				// the type initializer.
				Tasks.classes.Add(type.Name.ToLower(), type);
				// A class counts as internal only if it declares a static non-public bool property
				// named Internal whose value is true.
				if (type.GetProperty("Internal", global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.NonPublic)?.GetValue(null) is bool isInternal && isInternal)
					self.Add(type.Name.ToLower());
			}
			selfClasses = self.ToArray();
		}

		protected internal override Boolean IsAuthorized(EnvironmentContext environment, String action)
		{
			// Writing through the set is always refused, whatever the base rules allow.
			if (action == "Write") return false;

			return base.IsAuthorized(environment, action);
		}

		public static void Start()
		{
			// Thread.Start throws if called a second time.
			worker.Start();
			ScheduledTasks.Start();
		}

		public static void Stop()
		{
			try
			{
				// stopped is set before signaled so that the woken worker sees the stop request
				// when the loop condition is checked.
				stopped.Set();
				signaled.Set();
			}
			catch
			{
			}
		}

		public static void Wait()
		{
			try
			{
				// Exceptions from Join are swallowed, including the ThreadStateException thrown
				// when the worker was never started.
				worker.Join();
			}
			catch
			{
			}
		}

		internal static bool IsRegistered(String type)
		{
			// Lookup is case-insensitive because keys are stored lowercased.
			return classes.ContainsKey(type.ToLower());
		}

		private static void Work()
		{
			// Used only to jitter the idle wait between polls.
			var rnd = new Random(DateTime.UtcNow.Millisecond);

			Task task = null;
			// On startup, loads the tasks this server left in progress; the oldest is resumed only
			// if it is a server-update install.
			var running = TaskCache.List(Galdezo.Server.DAL.Tasks.List(default(Guid?), "", (Byte)TaskState.InProgress, Database.ServerID, CacheBehavior.Fresh, CacheAccess.ReadWrite)).ToList();
			if (running.Count > 0)
			{
				running.Sort((a, b) => DateTime.Compare(a.CreatedAt, b.CreatedAt));
				task = running.First();
				if (task is TaskHandlers.InstallServerUpdate)
				{
					concurrent.Add(task);
					task.app_start();
				}
			}
			// The oldest in-progress task's ID, or null when there is none, is passed to Reset
			// whether or not that task was resumed.
			Galdezo.Server.DAL.Tasks.Reset(Database.ServerID, task?.ID);

			var minute = DateTime.UtcNow.Minute;
			while (!stopped.WaitOne(0))
			{
				try
				{
					// No fetch is attempted while the number of tracked tasks is at the configured
					// maximum.
					var limitsReached = concurrent.Count >= Configuration.Tasks.Concurrent;
					bool isPending = false;
					task = !limitsReached ? FetchPending(out isPending) : null;
					if (task == null)
					{
						var nextMinute = DateTime.UtcNow.Minute;
						// The minute marker advances only when Trigger returns false, so after a
						// true result the trigger is retried on the next idle pass.
						if (nextMinute != minute && !ScheduledTasks.Trigger()) minute = nextMinute;

						signaled.Reset();
						// Waits 250 ms when capacity or a type limit blocks work, otherwise a
						// random span, e.g. Interval 5 gives 5000 to 5999 ms; Signal cuts the wait
						// short.
						signaled.WaitOne((limitsReached || isPending) ? 250 : rnd.Next(Configuration.Tasks.Interval * 1000, (Configuration.Tasks.Interval + 1) * 1000));

						// Iterates backwards so RemoveAt does not skip entries; completed tasks
						// are pruned only on idle passes.
						for (var i = concurrent.Count - 1; i >= 0; --i)
						{
							task = concurrent[i];
							if (task.app_isCompleted) concurrent.RemoveAt(i);
						}
					}
					else
					{
						// Added before starting so the next limit check counts it.
						concurrent.Add(task);
						task.app_start();
						signaled.WaitOne(100);// Throttle backlog in case the tasks are unexpectedly process very quickly
					}
				}
				catch (Exception ex)
				{
					LogManager.Write(LogLevel.Critical, "Error in 'Work': {0}", ex.ToString());
					// Pauses two seconds so a repeated failure does not spin the loop.
					signaled.WaitOne(2000);
				}
			}
		}

		private static Task FetchPending(out bool isPending)
		{
			isPending = false;

			var types = new HashSet<string>(classes.Keys);
			// Per-type limits count tasks still in the concurrent list, including completed ones
			// not yet pruned. E.g. limit 2 with two such tasks of that type removes the type and
			// sets isPending, so the worker polls every 250 ms.
			if ((Configuration.Tasks.TypeLimits?.Count ?? 0) > 0)
			{
				var active = new Dictionary<string, int>(concurrent.Count);
				for (int i = 0; i < concurrent.Count; ++i) active[concurrent[i].Type] = active.TryGetValue(concurrent[i].Type, out var count) ? count + 1 : 1;
				foreach (var type in classes.Keys)
				{
					if (Configuration.Tasks.TypeLimits.TryGetValue(type, out var limit))
					{
						if (limit == 0 || (active.TryGetValue(type, out var count) && count >= limit))
						{
							types.Remove(type);
							isPending = true;
						}
					}
				}
			}

			var orderedSelf = new HashSet<string>();
			// Keeps only the internal types still allowed after the limits.
			for (int i = 0; i < selfClasses.Length; i++) if (types.Contains(selfClasses[i])) orderedSelf.Add(selfClasses[i]);

			var task = Galdezo.Server.DAL.Tasks.Fetch(Database.ServerID, types, orderedSelf, Configuration.Tasks.Untargeted);
			if (task == null) return null;

			// Loads the row fresh; throws RestAccessDeniedException if the current context may not
			// read it.
			return FetchTask(EnvironmentContext.Current, task.Value, CacheBehavior.Fresh, CacheAccess.ReadWrite);
		}

		public T Create<T>(EnvironmentContext context, String name, Object settings, Guid? target = null, Task dependOn = null, Boolean createSuspended = false, DateTime? continueAt = null) where T : Task
		{
			if (target == null)
			{
				// An untargeted task is pinned to this server when PreferSelf and task processing
				// are both enabled.
				if (Configuration.Tasks.PreferSelf && Configuration.Tasks.Enabled) target = Database.ServerID;
			}

			var createdBy = context.User?.ID;
			if (createdBy != null)
			{
				var zone = Find<Zone>();
				// The creator is prefixed with the context zone, as zoneID/userID, when it differs
				// from the zone Find returns or none is found.
				if (context.Zone != null && (zone == null || !zone.ID.Equals(context.Zone.ID))) createdBy = context.Zone.ID + "/" + createdBy;
			}

			var task = new Galdezo.Server.DAL.Task
			{
				Name = name ?? throw new ArgumentNullException("name"),
				Parent = parent,
				Type = typeof(T).Name.ToLower(),
				State = createSuspended ? (Byte)TaskState.Suspended : (Byte)TaskState.Queued,
				Source = Database.ServerID,
				Target = target,
				CreatedBy = createdBy,
				Settings = settings != null ? JsonSerializer.ToString(settings, null) : null,
				ContinueAt = createSuspended ? continueAt : null
			};

			var result = Create(task) as T;
			if (dependOn != null) result.TargetTask = dependOn;
			result.Commit(context.Elevated);

			// Wakes the worker only when this server could run the task now: not suspended, tasks
			// enabled, and target null or this server.
			if (!createSuspended && Configuration.Tasks.Enabled && (target == null || target.Value == Database.ServerID)) Signal();
			return result;
		}

		private static Task Create(Galdezo.Server.DAL.Task task)
		{
			// Unknown types, or classes without a public constructor taking a DAL task, fall back
			// to the base Task.
			classes.TryGetValue(task.Type.ToLower(), out var type);
			var ctor = type?.GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.CreateInstance, null, new[] { typeof(Galdezo.Server.DAL.Task) }, null);
			try
			{
				if (ctor != null) return (Task)ctor.Invoke(new object[] { task });
			}
			catch (global::System.Reflection.TargetInvocationException tex)
			{
				// Rethrows the constructor's own exception with its stack trace, rather than the
				// reflection wrapper.
				if (tex.InnerException != null) global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(tex.InnerException).Throw();
				else throw;
			}

			return new Task(task);
		}

		internal static Task FetchTask(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
		{
			// Unlike Get, this static lookup applies no parent filter.
			if (TaskCache.Get(Galdezo.Server.DAL.Tasks.Get(id, behavior, access)) is Task task)
			{
				if (!task.Authorized(context, "Read")) throw new RestAccessDeniedException();
				return task;
			}

			return null;
		}

		public override Task Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
		{
			// Returns null for tasks whose parent is outside this set, even when the task exists.
			if (TaskCache.Get(Galdezo.Server.DAL.Tasks.Get(id, behavior, access)) is Task task && prefetch.Contains(task.app_parent))
			{
				if (!task.Authorized(context, "Read")) throw new RestAccessDeniedException();
				return task;
			}

			return null;
		}

		public override IEnumerable<Task> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default) => List(context, null, behavior, access);

		internal IEnumerable<Task> List(EnvironmentContext context, String type, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			// Lazily lists tasks under the set's parents, optionally of one type, keeping only
			// those the context may read.
			foreach (var task in Authorized(context, "Read", TaskCache.List(Galdezo.Server.DAL.Tasks.List(prefetch, type, behavior, access)))) yield return task;
		}

		internal static void Signal()
		{
			signaled.Set();
		}

		internal static void CleanAll(Int32 days)
		{
			// A null parent applies the cleanup to tasks of every parent.
			Galdezo.Server.DAL.Tasks.Clean(days, null);
		}

		public void Clean(Int32 days)
		{
			Galdezo.Server.DAL.Tasks.Clean(days, parent);
		}
	}
}
