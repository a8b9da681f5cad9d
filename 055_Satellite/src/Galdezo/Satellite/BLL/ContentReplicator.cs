using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Galdezo.Cache;
using Galdezo.Json.Rpc;

namespace Galdezo.Satellite.BLL
{
	public static class ContentReplicator
	{
		private static readonly ReaderWriterLockSlim rwl = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
		private static readonly Queue<ContentReplicatorTask> queue = new Queue<ContentReplicatorTask>(64);
		private static readonly Dictionary<Guid, ContentReplicatorTask> lookup = new Dictionary<Guid, ContentReplicatorTask>(64);
		private static readonly List<ContentReplicatorTask> active = new List<ContentReplicatorTask>(8);

		private static readonly Thread thread = new Thread(Run);
		private static readonly EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
		private static readonly EventWaitHandle stopHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

		// The interval lengths. Both are in minutes.
		private static readonly int cacheInterval = 1, controlInterval = 60;

		public static void Start()
		{
			thread.Start();
		}

		public static void Stop()
		{
			try
			{
				stopHandle.Set();
				waitHandle.Set();
			}
			catch { }
		}

		public static void Wait()
		{
			try
			{
				thread.Join();
			}
			catch { }
		}

		private static void Run()
		{
			// Seed with the current millisecond, to spread the wait times.
			Random rnd = new Random(DateTime.UtcNow.Millisecond);

			DateTime timestamp = DateTime.MinValue;
			long counter = 0;
			while (!stopHandle.WaitOne(0))
			{
				DateTime start = DateTime.UtcNow;

				if ((start - timestamp).TotalMinutes >= cacheInterval)
				{
					foreach (Zone zone in Database.Zones.List(CacheBehavior.Fresh, CacheAccess.Read))
					{
						// Update the zone for the latest information.
						zone.Update(true);

						// To keep track of missed contents, that need replication.
						int missed = 0;
						if (zone.ContentSupport)
						{
							var conmode = zone.Settings.GetValue<ContentMode>(Setting.CONTENTMODE, CacheBehavior.Fresh);

							// If the zone is configured for synchronized content replication, that check against the remote zone.
							if (Config.Configuration.Contents.Replication && conmode == ContentMode.Synchronized)
							{
								// Check status regularly and reattempt failures.
								if ((counter % (zone.Settings.GetValue<int>(Setting.CONTENTRECHECKINTERVAL, CacheBehavior.Fresh) / cacheInterval)) == 0)
								{
									Logger.LogManager.Write(Logger.LogLevel.Info, "Checking {0} for missing or failed content replication", zone.Name);
									try
									{
										int count = zone.Contents.ListReplicationComplete();
										Logger.LogManager.Write(Logger.LogLevel.Info, "Matched {1} contents between {0} and the zone registered upstream", zone.Name, count);
									}
									catch (Exception ex)
									{
										Logger.LogManager.Write(Logger.LogLevel.Error, "Failed to verify content synchronization with {0}; {1}", zone.Name, ex.ToString());
									}
								}
							}
							else if (conmode == ContentMode.Local)
							{
								// If the zone is configured for not caching content, delete anything in cache.
								missed = zone.Contents.ListReplicationMissing(0);
							}
							else if ((counter % (controlInterval / cacheInterval)) == 0)
							{
								// Check cache status regularly and reattempt failures.
								missed = zone.Contents.ListUpstreamMissingContent();
							}
						}
						else
							missed = zone.Contents.ListReplicationMissing(0);	// Delete all cached content if zone doesn't support content.

						if (missed > 0)
						{
							zone.Update(true);
						}
					}

					if ((counter % (controlInterval / cacheInterval)) == 0)
					{
						Logger.LogManager.Write(Logger.LogLevel.Info, "Checking local cache for broken content links");
						Logger.LogManager.Write(Logger.LogLevel.Info, "Found {0} broken file system links.", Contents.ListBrokenLinks());
					}

					counter++;
					timestamp = start;
				}

				try
				{
					bool full = active.Count >= Config.Configuration.Contents.Concurrent;
					Dictionary<Guid, Zone> zones = new Dictionary<Guid, Zone>(1);

					if (full || queue.Count == 0)
					{
						// If we are full, or we have no content to replicate, then we do a wait.
						// This is to ensure we don't run through all the queue while it's empty.

						// Wait, so we don't burn us down..
						waitHandle.Reset();
						waitHandle.WaitOne(full ? 250 : rnd.Next(Config.Configuration.Contents.Interval * 1000, (Config.Configuration.Contents.Interval + 1) * 1000));

						// We have no tasks to start and could be low on tasks waiting.
						rwl.EnterWriteLock();
						try
						{
							// Check for active tasks who are done.
							for (int i = active.Count - 1; i >= 0; i--)
							{
								var tsk = active[i];

								if (tsk.IsCompleted)
								{
									foreach (var source in tsk.Sources)
									{
										Zone z = source.peer?.Zone;

										if (z != null)
											zones[z.ID] = z;
									}

									ContentReplicator.lookup.Remove(tsk.Content.ID);
									active.RemoveAt(i);
								}
							}
						}
						finally
						{
							rwl.ExitWriteLock();
						}
					}
					else
					{
						rwl.EnterWriteLock();
						try
						{
							// Start new tasks.
							ContentReplicatorTask task;
							while (queue.Count > 0 && (task = queue.Dequeue()) != null)
							{
								if (task.State == ContentState.Queued)
								{
									foreach (var source in task.Sources)
									{
										Zone z = source.peer?.Zone;

										if (z != null)
											zones[z.ID] = z;
									}

									active.Add(task);
									task.EnsureDownloading();
									break;
								}
							}
						}
						finally
						{
							rwl.ExitWriteLock();
						}
					}

					// Update the zones whose content replication changed.
					foreach (var pair in zones)
						pair.Value.Update(active.Count == 0 && queue.Count == 0);
				}
				catch (Exception ex)
				{
					Logger.LogManager.Write(Logger.LogLevel.Error, "Failed content replication round, error; {0}", ex.ToString());
				}
			}
		}

		internal static Stream GetContentStream(Guid id)
		{
			// Check for a replication task running.
			bool isActive = false;
			ContentReplicatorTask task;

			rwl.EnterReadLock();
			try
			{
				if (lookup.TryGetValue(id, out task))
					isActive = active.Contains(task);
			}
			finally { rwl.ExitReadLock(); }

			if (task == null || task.State == ContentState.Available) return Contents.GetData(id);

			if (!isActive)
			{
				rwl.EnterWriteLock();
				try
				{
					if (!active.Contains(task))
					{
						active.Add(task);
						task.EnsureDownloading();
					}
				}
				finally { rwl.ExitWriteLock(); }
			}

			return task.OpenStream();
		}

		internal static ContentReplicatorTask FindTask(Content content)
		{
			rwl.EnterReadLock();
			try
			{
				ContentReplicatorTask task;
				if (lookup.TryGetValue(content.ID, out task)) return task;
			}
			finally { rwl.ExitReadLock(); }
			return null;
		}

		internal static ContentReplicatorTask EnqueueTask(Content content, ICollection<PrimaryServerClient> sources, Guid userId, string origin = null)
		{
			// Check for status - replication of local content is pointless.
			var status = content.State;
			switch (status)
			{
				case ContentState.Local: return null;
				case ContentState.Missing:
					// Create new task.
					ContentReplicatorTask task = new ContentReplicatorTask(content);
					task.SetSources(sources, userId, origin);

					// See if we are allowed to reenqueue it, else abort.
					rwl.EnterWriteLock();
					try
					{
						ContentReplicatorTask exists;
						if (lookup.TryGetValue(content.ID, out exists))
						{
							exists.SetSources(sources, userId, null);
							return exists;
						}

						lookup[content.ID] = task;
						queue.Enqueue(task);
					}
					finally
					{
						rwl.ExitWriteLock();
					}

					// Wake up the replicator.
					waitHandle.Set();

					return task;
			}

			// We already have the content in some format or another. Cool!
			return null;
		}
	}
}
