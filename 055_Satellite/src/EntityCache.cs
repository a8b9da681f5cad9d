/*
 * Keeps one entity object per key, built from data objects, so that later lookups with matching
 * data return the same entity. Reads and writes share a dictionary guarded by a non-recursive
 * reader/writer lock. Each lookup first tries under the read lock and only then takes the write
 * lock to insert. Entries store the time of their last access, and Maintenance drops those older
 * than the configured age. Data objects that are not ReadOnly skip the cache and always get a
 * fresh entity from the factory.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Galdezo.Cache;
using Galdezo.DAL;

using Threading = System.Threading;

internal class EntityCache<TKey, TSource, TValue> : CacheBase where TSource : DataObject<TKey> where TValue : Galdezo.Satellite.BLL.Entity<TKey, TSource> {
  /// <summary>
  /// Builds an entity from one data object; the cache calls it whenever it needs a new value to
  /// return or store.
  /// </summary>
  public delegate TValue EntityFactory(TSource data);

  /// <summary>
  /// A stored entity plus the CacheTicker value from its last hit, which Maintenance compares
  /// against its cutoff.
  /// </summary>
  private class CacheEntry {
    internal long lastAccessTicks;
    internal TValue entity;
  }

  /// <summary>
  /// Being nested in a generic class, this holds one default factory per closed EntityCache type,
  /// created lazily by the shorter constructors.
  /// </summary>
  private static class FactoryHolder {
    public static EntityFactory DefaultFactory;
  }

  private readonly Dictionary<TKey, CacheEntry> dict;

  /// <summary>
  /// maxAge scaled by 1000 so it can be subtracted from CacheTicker.Current; the default 300
  /// becomes 300000.
  /// </summary>
  private readonly int maxTicks;
  /// <summary>
  /// Only used as initial capacity for the dictionary and the bulk result list; zero just means
  /// default capacity.
  /// </summary>
  private readonly int batchSize;

  private readonly EntityFactory callback;
  /// <summary>
  /// NoRecursion means a thread holding the read lock cannot take the write lock, so every method
  /// releases the read lock before entering the write lock.
  /// </summary>
  private readonly Threading::ReaderWriterLockSlim rw = new Threading::ReaderWriterLockSlim(Threading::LockRecursionPolicy.NoRecursion);

  protected override bool Dirty {
    get {
      // True whenever at least one entry is held, whatever its age.
      return dict.Count > 0;
    }
  }

  public EntityCache() : this(300, 0, FactoryHolder.DefaultFactory ?? (FactoryHolder.DefaultFactory = new EntityFactory(CreateEntity))) {
  }

  public EntityCache(int maxAge) : this(maxAge, 0, FactoryHolder.DefaultFactory ?? (FactoryHolder.DefaultFactory = new EntityFactory(CreateEntity))) {
  }

  public EntityCache(int maxAge, int batchSize) : this(maxAge, batchSize, FactoryHolder.DefaultFactory ?? (FactoryHolder.DefaultFactory = new EntityFactory(CreateEntity))) {
  }

  public EntityCache(int maxAge, int batchSize, EntityFactory callback) {
    this.maxTicks = maxAge * 1000;
    this.batchSize = batchSize;

    this.callback = callback;
    this.dict = new Dictionary<TKey, CacheEntry>(batchSize);
  }

  /// <summary>
  /// Finds a non-public instance constructor taking exactly TSource and calls it. If there is no
  /// such constructor it returns null rather than throwing.
  /// </summary>
  private static TValue CreateEntity(TSource data) {
    try {
      ConstructorInfo ctor = typeof(TValue).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.CreateInstance, null, new Type[] { typeof(TSource) }, null);
      if (ctor == null) {
        return default(TValue);
      }

      return (TValue)ctor.Invoke(new object[] { data });
    } catch (TargetInvocationException ex) {
      if (ex.InnerException == null) {
        throw;
      }

      ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
      // Never reached, because Throw does not return; the compiler still needs a return value
      // here.
      return default(TValue);
    }
  }

  #region CacheEntry

  /// <summary>
  /// Looks up by key only, with no comparison against data; a hit also refreshes the entry's
  /// last-access time, which keeps it safe from Maintenance for another maxAge.
  /// </summary>
  public TValue GetCached(TKey key) {
    rw.EnterReadLock();
    try {
      if (dict.TryGetValue(key, out CacheEntry entry)) {
        entry.lastAccessTicks = CacheTicker.Current;
        return entry.entity;
      }
    } finally {
      rw.ExitReadLock();
    }

    return default(TValue);
  }

  public TValue GetOrAdd(TSource data) {
    // TSource is generic, so it is boxed to object for the null test.
    object val = data;
    if (val == null) {
      return null;
    }

    if (data.ObjectState != DataObjectState.ReadOnly) {
      return callback(data);
    }

    rw.EnterReadLock();
    try {
      // Fast path: reuse the cached entity only when it compares equal to the incoming data.
      if (dict.TryGetValue(data.ID, out CacheEntry entry) && entry.entity.CompareTo(data) == 0) {
        entry.lastAccessTicks = CacheTicker.Current;
        return entry.entity;
      }
    } finally {
      rw.ExitReadLock();
    }

    rw.EnterWriteLock();
    try {
      // The check is repeated under the write lock because another thread may have inserted or
      // replaced this key after the read lock was released. A missing entry or a comparison below
      // zero builds and stores a new entity, replacing the old one.
      if (dict.TryGetValue(data.ID, out CacheEntry entry) == false || entry.entity.CompareTo(data) < 0) {
        TValue value = callback(data);
        dict[data.ID] = new CacheEntry { lastAccessTicks = CacheTicker.Current, entity = value };
        return value;
      } else if (entry.entity.CompareTo(data) == 0) {
        entry.lastAccessTicks = CacheTicker.Current;
        return entry.entity;
      } else {
        // The cached entity compares greater than the incoming data, so a fresh entity is built
        // for this call but the cached one stays in place.
        return callback(data);
      }
    } finally {
      rw.ExitWriteLock();
    }
  }

  #endregion
  #region Bulk

  /// <summary>
  /// Resolves a batch in two passes. Pass one handles hits under the read lock; pass two handles
  /// misses under the write lock. Results hold the hits in input order followed by the misses, so
  /// output order can differ from input order. For example, inputs A (hit), B (miss), C (hit) come
  /// back as A, C, B. The input is enumerated once.
  /// </summary>
  public IEnumerable<TValue> GetOrAddRange(IEnumerable<TSource> lst) {
    // Collects keys that are absent or whose cached entity compares below the data; these need the
    // write lock.
    List<TSource> miss = new List<TSource>(4);
    List<TValue> ret = new List<TValue>(batchSize);
    int diff;

    rw.EnterReadLock();
    try {
      long ticks = CacheTicker.Current;

      foreach (TSource data in lst) {
        if (data.ObjectState != DataObjectState.ReadOnly) {
          ret.Add(callback(data));
          continue;
        }

        TValue value;
        if (dict.TryGetValue(data.ID, out CacheEntry entry)) {
          // Zero reuses the cached entity and a positive result builds a one-off entity without
          // caching; both count as resolved in this pass.
          if ((diff = entry.entity.CompareTo(data)) >= 0) {
            if (diff == 0) {
              value = entry.entity;
              entry.lastAccessTicks = ticks;

              ret.Add(value);
            } else {
              ret.Add(callback(data));
            }
            continue;
          }
        }
        miss.Add(data);
      }
    } finally {
      rw.ExitReadLock();
    }

    if (miss.Count > 0) {
      rw.EnterWriteLock();
      try {
        // One timestamp for the whole batch, so every entry stored or touched here gets the same
        // last-access value.
        long ticks = CacheTicker.Current;

        foreach (TSource data in miss) {
          TValue value;

          // Rechecked because other threads may have changed these keys between the two lock
          // sections.
          if (dict.TryGetValue(data.ID, out CacheEntry entry)) {
            if ((diff = entry.entity.CompareTo(data)) >= 0) {
              if (diff == 0) {
                value = entry.entity;
                entry.lastAccessTicks = ticks;

                ret.Add(value);
              } else {
                ret.Add(callback(data));
              }
              continue;
            }
          }

          value = callback(data);
          dict[data.ID] = new CacheEntry { lastAccessTicks = ticks, entity = value };
          ret.Add(value);
        }
      } finally {
        rw.ExitWriteLock();
      }
    }

    return ret;
  }

  #endregion
  #region Maintenance

  /// <summary>
  /// Removes entries whose last access is at or before now minus maxTicks. For example, with
  /// Current at 1,000,000 and maxTicks 300,000, the cutoff is 700,000 and an entry last touched at
  /// 700,000 is removed. Stale keys are gathered under the read lock, and the write lock is held
  /// only for the removals.
  /// </summary>
  protected override void Maintenance() {
    List<TKey> lst = new List<TKey>(dict.Count);
    long ticks = CacheTicker.Current - maxTicks;

    rw.EnterReadLock();
    try {
      foreach (KeyValuePair<TKey, CacheEntry> kp in dict) {
        if (ticks >= kp.Value.lastAccessTicks) {
          lst.Add(kp.Key);
        }
      }
    } finally {
      rw.ExitReadLock();
    }

    if (lst.Count > 0) {
      rw.EnterWriteLock();
      try {
        foreach (TKey key in lst) {
          // The key may already have been removed or replaced since the read pass.
          if (dict.TryGetValue(key, out CacheEntry val) == false) {
            continue;
          }

          // Re-validate ticks now that we have been sleeping in function scope
          if (ticks >= val.lastAccessTicks) {
            dict.Remove(key);
          }
        }
      } finally {
        rw.ExitWriteLock();
      }
    }
  }

  #endregion
}
