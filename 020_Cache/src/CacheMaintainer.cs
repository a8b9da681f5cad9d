using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System;
using Galdezo.Cache;

/// <summary>
/// Provides maintenance for <see cref="CacheBase"/> implementations.
/// </summary>
internal static class CacheMaintainer
{
	// Caches
	private static readonly List<WeakReference> Caches = new List<WeakReference>(1024);
	private static readonly int Cycle = (int)new TimeSpan(1, 0, 0).TotalMilliseconds;
	private static readonly Timer cycle = new Timer(Clean, null, Cycle, Cycle);

	// Tasks
	private static void Clean(Object state)
	{
		try
		{
			lock (cycle)
			{
				// Instance-in, tasks out
				List<CacheBase> instances;
				int length;

				lock (Caches)
				{
					long now = CacheTicker.Current;

					instances = new List<CacheBase>(Caches.Count);
					for (int i = Caches.Count; i-- > 0; )
					{
						// Pass thru
						CacheBase instance = Caches[i].Target as CacheBase;
						if (instance == null)
							Caches.RemoveAt(i);
						else if (instance.IsDirty(now))
							instances.Add(instance);
					}
				}

				for (length = instances.Count; length > 0; )
				{
					// Process thru batches of max 10 in length
					int count = Math.Min(length, 10);
					Task[] arr = new Task[count];
					for (int i = 0; i < count; i++)
					{
						CacheBase cache = instances[--length];

						// Fire
						arr[i] = Task.Factory.StartNew(cache.Maintenance, TaskCreationOptions.LongRunning);
					}

					// Wait for all tasks in the batch
					try { Task.WaitAll(arr); }
					catch (AggregateException) { }
				}
			}
		}
		catch (Exception) { }
	}

	// This is called internally from the constructor of CacheBase, it is the only reliable way to grab all cache instances
	internal static void Register(CacheBase instance)
	{
		lock (Caches)
			Caches.Add(new WeakReference(instance, false));
	}
}
