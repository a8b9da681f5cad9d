/*
 * Keeps the zone's local tasks and the remote tasks it pulls from the zone server, and serves them
 * through authorized get and list calls. Start adds a task to this instance's map and to a static
 * map shared by all instances, which WaitAll waits on and Clean prunes. Both maps are
 * copy-on-write: writers build a new dictionary under a lock and swap it in, so readers can
 * enumerate a snapshot without locking. A one-shot timer, present only when a zone is given, polls
 * the server for remote tasks within per-type limits and pushes each running remote task's state
 * back.
 */
using Galdezo.API.ServerAgent.V1;
using Galdezo.Agent.Config;
using Galdezo.Logger;
using Galdezo.Rest;
using System.Collections;
using CacheBehavior = Galdezo.Cache.CacheBehavior;
using CacheAccess = Galdezo.Cache.CacheAccess;
using ServerTask = Galdezo.API.ServerAgent.V1.Task;

namespace Galdezo.Agent.BLL;

public sealed class Tasks : EntitySet<Guid, Task>
{
	/// <summary>
	/// Remote tasks started by the timer, keyed by their ID; they are not added to the local or
	/// global maps, so Get, List and WaitAll do not see them.
	/// </summary>
	private readonly Dictionary<Guid, TaskHandlers.RemoteTask> remoteTasks = new(4);
	private readonly Zone zone;
	/// <summary>
	/// Null when the instance has no zone, so OnTimer only ever runs with a zone set.
	/// </summary>
	private readonly System.Threading.Timer timer;
	private readonly object syncRoot = new object();
	/// <summary>
	/// Set after the first pass that finds the server available, so the server's task list is reset
	/// once per instance.
	/// </summary>
	private bool cleanedUp;
	private static readonly object globalSyncRoot = new object();
	private static volatile Dictionary<Guid, Task> globalTasks = new();
	/// <summary>
	/// Never changed in place; Start and Clean replace the whole dictionary, so a reader holding
	/// the old reference keeps a consistent snapshot.
	/// </summary>
	private volatile Dictionary<Guid, Task> tasks = new();
	public override Entity Parent => zone;

	internal Tasks() : this(null)
	{
	}

	internal Tasks(Zone agent)
	{
		zone = agent;
		// The timer fires once after at least 15 seconds: an interval of 5 gives 15000 ms, an
		// interval of 60 gives 60000 ms; OnTimer re-arms it each time.
		timer = agent != null ? new System.Threading.Timer(OnTimer, null, Math.Max(15, Configuration.Zone.Tasks.Remote.Interval) * 1000, -1) : null;
		Initialize();
	}

	protected override bool IsAuthorized(EnvironmentContextToken environment, string action)
	{
		// One specific action is always refused for this set; every other action falls through to
		// the base check.
		if (action.Equals(StringDecoder.DecodeString("54f7b32ffc5a476b80dcf93d2d22251c", 58685)))
		{
			return false;
		}
		return base.IsAuthorized(environment, action);
	}

	private void Initialize()
	{
	}

	/// <summary>
	/// Registers the task in remoteTasks before running it, so the next GetAvailableTypes call
	/// already counts it against its type's limit.
	/// </summary>
	private Task StartRemoteTask(Shared.ExecuteContext context, ServerTask task)
	{
		if (zone == null)
		{
			throw new InvalidOperationException();
		}
		TaskHandlers.RemoteTask remoteTask = new TaskHandlers.RemoteTask(context, task);
		LogManager.Write(LogLevel.Info, $"{StringDecoder.DecodeString("f825636fe0d749f5a726babbc997bb03", 58346)}{task.ID}{StringDecoder.DecodeString("", 60882)}{task.Type}{StringDecoder.DecodeString("", 61563)}");
		remoteTasks[remoteTask.ID] = remoteTask;
		remoteTask.Run(false);
		return remoteTask;
	}

	public void Start(Task task)
	{
		Start(task, wait: false);
	}

	/// <summary>
	/// Each map is swapped under its own lock, one after the other, never nested, so this cannot
	/// deadlock with Clean's nested locks; a task with an existing ID replaces the old entry.
	/// </summary>
	public void Start(Task task, bool wait)
	{
		lock (syncRoot)
		{
			tasks = new Dictionary<Guid, Task>(tasks)
			{
				[task.ID] = task
			};
		}
		lock (globalSyncRoot)
		{
			globalTasks = new Dictionary<Guid, Task>(globalTasks)
			{
				[task.ID] = task
			};
		}
		task.Run(wait);
	}

	/// <summary>
	/// Collects the worker of every task started by any instance and waits up to timeout
	/// milliseconds; returns false if any has not finished by then.
	/// </summary>
	public static bool WaitAll(int timeout)
	{
		List<System.Threading.Tasks.Task> list;
		lock (globalSyncRoot)
		{
			list = new List<System.Threading.Tasks.Task>(globalTasks.Count);
			foreach (Task value in globalTasks.Values)
			{
				list.Add(value.worker);
			}
		}
		return System.Threading.Tasks.Task.WaitAll(list.ToArray(), timeout);
	}

	/// <summary>
	/// Returns null for an unknown ID but throws when the task exists and the caller lacks access,
	/// unlike List, which skips such tasks.
	/// </summary>
	public override Task Get(EnvironmentContextToken context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
	{
		if (!tasks.TryGetValue(id, out Task value))
		{
			return null;
		}
		if (!value.Authorized(context, StringDecoder.DecodeString("22749692ea614288a78ae925ad0911d7", 59382)))
		{
			throw new RestAccessDeniedException();
		}
		return value;
	}

	public override IEnumerable<Task> List(EnvironmentContextToken context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
	{
		foreach (KeyValuePair<Guid, Task> current in tasks)
		{
			if (current.Value.Authorized(context, StringDecoder.DecodeString("e0ac6e5ad1f24c869734fcde903eedff", 61085)))
			{
				yield return current.Value;
			}
		}
	}

	/// <summary>
	/// Walks the current task snapshot and yields the ones whose ID is in ids and that the session
	/// may see; unknown IDs are ignored and a repeated ID still yields its task once.
	/// </summary>
	[RestOperation(Type = RestOperationKind.Function)]
	public IEnumerable<Task> GetByIds(RestRequestContext request, params Guid[] ids)
	{
		EnvironmentContextToken environmentContextToken = request.Session as EnvironmentContextToken;
		foreach (KeyValuePair<Guid, Task> current in tasks)
		{
			if (Array.IndexOf(ids, current.Key) != -1 && current.Value.Authorized(environmentContextToken, StringDecoder.DecodeString("e0331457b00b44188c9fcac63af691ad", 60721)))
			{
				yield return current.Value;
			}
		}
	}

	/// <summary>
	/// Starts from every handler type and, when limits are set, drops a type whose limit is 0 or
	/// whose running count reached it; a type with no limit entry stays. With limit 2 for a type
	/// and two such tasks running, that type is removed.
	/// </summary>
	private HashSet<string> GetAvailableTypes()
	{
		HashSet<string> hashSet = new HashSet<string>(TaskHandlers.RemoteTask.HandlerKeys);
		if (Configuration.Zone.Tasks.Remote.TypeLimits?.Count > 0)
		{
			Dictionary<string, int> dictionary = new Dictionary<string, int>(hashSet.Count);
			foreach (TaskHandlers.RemoteTask item in remoteTasks.Values.ToList())
			{
				dictionary[item.Type] = dictionary.TryGetValue(item.Type, out int value) ? value + 1 : 1;
			}
			foreach (string key in hashSet.ToList())
			{
				if (!Configuration.Zone.Tasks.Remote.TypeLimits.TryGetValue(key, out var limit))
				{
					continue;
				}
				if (limit == 0 || (dictionary.TryGetValue(key, out var count) && count >= limit))
				{
					hashSet.Remove(key);
				}
			}
		}
		return hashSet;
	}

	private void OnTimer(object state)
	{
		// Stops the timer first so a slow pass cannot overlap the next one.
		lock (timer)
		{
			timer.Change(-1, -1);
		}
		try
		{
			if (!zone.ZoneServer.Available)
			{
				return;
			}
			// This flag is set even if Reset throws, so a failed reset is not retried.
			if (!cleanedUp)
			{
				try
				{
					zone.ZoneServer.Tasks.Reset();
				}
				catch (Exception ex)
				{
					LogManager.Write(LogLevel.Error, $"{StringDecoder.DecodeString("dfbdf8b25d6a4b75b88958023b324162", 63647)}{ex}");
				}
				cleanedUp = true;
			}
			// Polling needs remote tasks enabled and a positive interval, and a primary
			// configuration limits it to agent zones.
			if (Configuration.Zone.Tasks.Remote.Enabled && (!Configuration.Zone.Tasks.Remote.Primary || zone.IsAgentZone) && Configuration.Zone.Tasks.Remote.Interval > 0)
			{
				try
				{
					Shared.ExecuteContext executeContext = new Shared.ExecuteContext(EnvironmentContextToken.Get(zone));
					// Keeps asking for tasks until the server has none or no type has room left;
					// each start changes the counts read by GetAvailableTypes.
					while (true)
					{
						HashSet<string> types = GetAvailableTypes();
						ServerTask task = types.Count != 0 ? zone.ZoneServer.Tasks.Query(types) : null;
						if (task == null)
						{
							break;
						}
						StartRemoteTask(executeContext, task);
					}
				}
				catch (Exception ex2)
				{
					LogManager.Write(LogLevel.Error, $"{StringDecoder.DecodeString("lrd", 60157)}{ex2}");
				}
			}
			// Iterates a copy so entries can be removed inside the loop; a null snapshot means
			// there is nothing to send for that task.
			foreach (TaskHandlers.RemoteTask remoteTask in remoteTasks.Values.ToList())
			{
				try
				{
					TaskHandlers.RemoteTask.TaskSnapshot snapshot = remoteTask.CaptureState();
					if (snapshot == null)
					{
						continue;
					}
					int num = zone.ZoneServer.Tasks.Update(remoteTask.ID, snapshot.State, snapshot.Progress, snapshot.Result);
					remoteTask.RestoreState(snapshot);
					// Any update result other than 0 or 1 stops further tracking of the task.
					if (num != 1 && num != 0)
					{
						remoteTasks.Remove(remoteTask.ID);
					}
				}
				catch (Exception ex3)
				{
					LogManager.Write(LogLevel.Error, $"{StringDecoder.DecodeString("6a3c1b789d03474e98ee1a3d993fb6f1", 59867)}{remoteTask.ID}{StringDecoder.DecodeString("", 58482)}", ex3);
				}
			}
		}
		finally
		{
			// Re-arms the timer on every exit path, including the early return when the server is
			// unavailable.
			lock (timer)
			{
				timer.Change(Math.Max(15, Configuration.Zone.Tasks.Remote.Interval) * 1000, -1);
			}
		}
	}

	/// <summary>
	/// Drops tasks that succeeded at least 120 seconds ago or failed at least 300 seconds ago; a
	/// task that failed 200 seconds ago stays.
	/// </summary>
	public void Clean()
	{
		DateTime utcNow = DateTime.UtcNow;
		DateTime succeededCutoff = utcNow.AddSeconds(-120.0);
		DateTime failedCutoff = utcNow.AddSeconds(-300.0);
		// Both locks are held so the two maps are swapped together; only this instance's tasks are
		// removed from the global map.
		lock (globalSyncRoot)
		{
			lock (syncRoot)
			{
				Dictionary<Guid, Task> keptTasks = new Dictionary<Guid, Task>(tasks);
				Dictionary<Guid, Task> keptGlobalTasks = new Dictionary<Guid, Task>(globalTasks);
				foreach (KeyValuePair<Guid, Task> item in tasks)
				{
					if ((item.Value.State == TaskState.Success && succeededCutoff >= item.Value.CompletedAt)
						|| (item.Value.State == TaskState.Failed && failedCutoff >= item.Value.CompletedAt))
					{
						keptGlobalTasks.Remove(item.Key);
						keptTasks.Remove(item.Key);
					}
				}
				// The maps are replaced only when something was removed.
				if (keptTasks.Count != tasks.Count)
				{
					globalTasks = keptGlobalTasks;
					tasks = keptTasks;
				}
			}
		}
	}
}
