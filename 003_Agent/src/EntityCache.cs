using System;
using System.Collections.Generic;
using System.Threading;
using Galdezo.Agent.BLL;
using Galdezo.Cache;
using Galdezo.DAL;

internal sealed class EntityCache<TKey, TSource, TValue> : CacheBase where TSource: DataObject<TKey> where TValue: Entity<TKey, TSource>
	{
		private readonly Dictionary<TKey, CacheSlot> mCache;
		private readonly int mTimeOut;
  private readonly int mCapacity;
		private readonly ReaderWriterLockSlim mLock = new ReaderWriterLockSlim( LockRecursionPolicy.NoRecursion );
  private readonly EntityLoader mCreateEntity;
  protected override bool Dirty => mCache.Count > 0;

  public EntityCache() : this( 300, 0, CreateEntity )
  {
  }

  public EntityCache( int seconds ): this( seconds, 0, CreateEntity )
  {
  }

  public EntityCache( int seconds, int capacity ) : this( seconds, capacity, CreateEntity )
  {
  }

  public EntityCache( int seconds, int capacity, EntityLoader createEntity )
  {
    mTimeOut = seconds*1000;
    mCreateEntity = createEntity;
    mCapacity = capacity;
    mCache = new Dictionary<TKey, CacheSlot>( capacity );
  }

  [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage( "AssemblyLoadTrimming", "IL2090:DynamicallyAccessedMemberTypes.NonPublicConstructors", Justification = "Agent libraries are not trimmed" )]
  private static TValue CreateEntity( TSource data )
		{
			try
			{
      var constructor = typeof( TValue ).GetConstructor( System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.CreateInstance, null, new[]{ typeof( TSource ) }, null );
      return constructor == null ? null : ( TValue )constructor.Invoke( new object[]{ data } );
    }
    catch (System.Reflection.TargetInvocationException tie)
    {
      if (tie.InnerException != null)
        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
      else
        throw;
      return null;
    }
		}

  protected override void Maintenance()
		{
			var claimed = new List<TKey>( mCache.Count );
			var minTick = CacheTicker.Current - mTimeOut;

    mLock.EnterReadLock();
			try
			{
				foreach ( var kv in mCache )
					if ( minTick >= kv.Value.lastAccessTicks )
						claimed.Add( kv.Key );
			}
			finally
			{
				mLock.ExitReadLock();
			}

			if ( claimed.Count <= 0 )
				return;

			mLock.EnterWriteLock();
			try
			{
				// NOTE: we need to check the stale date again as it could have been changed in the meantime!
				foreach ( var id in claimed )
					if ( mCache.TryGetValue( id, out var ci ) && minTick >= ci.lastAccessTicks )
						mCache.Remove( id );
			}
			finally
			{
				mLock.ExitWriteLock();
			}
		}

  public TValue GetCached( TKey id )
  {
    mLock.EnterReadLock();

    try
    {
      if ( mCache.TryGetValue( id, out var ci ) )
      {
        ci.lastAccessTicks = CacheTicker.Current;
        return ci.Entity;
      }
    }
    finally
    {
      mLock.ExitReadLock();
    }

    return default;
  }

  public TValue Get( TSource data )
  {
			if ( data == null )
				return default;

    if (data.ObjectState == DataObjectState.Writable)
      return mCreateEntity(data);

			mLock.EnterReadLock();

			try
			{
				// NOTE: if we have the current version, return it
				if ( mCache.TryGetValue( data.ID, out var ci ) && ci.Entity.CompareTo( data ) == 0 )
				{
					ci.lastAccessTicks = CacheTicker.Current;
					return ci.Entity;
				}
			}
			finally
			{
      mLock.ExitReadLock();
    }

			// NOTE: since we don't have the current, lock completely, recheck and potentially update
			mLock.EnterWriteLock();

			try
			{
				if ( !mCache.TryGetValue( data.ID, out var ci ) || ci.Entity.CompareTo( data ) < 0 )
				{
					var entity = mCreateEntity( data );
					mCache[ data.ID ] = new CacheSlot { lastAccessTicks = CacheTicker.Current, Entity = entity };
					return entity;
				}

				if ( ci.Entity.CompareTo( data ) == 0 )
				{
					ci.lastAccessTicks = CacheTicker.Current;
					return ci.Entity;
				}

				// NOTE: This is the scenario of a newer version of the entity created in memory.
				//       This might be the fix for the "missing entity" issue for items coming in in the wrong order.
				return mCreateEntity( data );
			}
			finally
			{
				mLock.ExitWriteLock();
			}
		}

  public IEnumerable<TValue> GetMany( IEnumerable<TSource> data )
  {
    var request = new List<TSource>( 4 );
    var result = new List<TValue>( mCapacity );

    var compare = 0;

    mLock.EnterReadLock();

    try
    {
      var tick = CacheTicker.Current;
      
				foreach ( var item in data )
				{
        if (item.ObjectState == DataObjectState.Writable)
        {
          result.Add(mCreateEntity(item));
          continue;
        }

        if ( mCache.TryGetValue( item.ID, out var ci ) && ( compare = ci.Entity.CompareTo( item ) ) >= 0 )
					{
						if ( compare == 0 )
						{
							// NOTE: This is the scenario that we have the entry in the same version.
							ci.lastAccessTicks = tick;
							result.Add( ci.Entity );
						}
						else
						{
							// NOTE: This is the scenario of a newer version of the entity created in memory.
							//       This might be the fix for the "missing entity" issue for items coming in in the wrong order.
							result.Add( mCreateEntity( item ) );
						}

						continue;
					}

					request.Add( item );
      }
    }
    finally
    {
      mLock.ExitReadLock();
    }

    if ( request.Count > 0 )
    {
      mLock.EnterWriteLock();
      
      try
				{
					var tick = CacheTicker.Current;

        foreach ( var item in request )
					{
						if ( mCache.TryGetValue( item.ID, out var ci ) && ( compare = ci.Entity.CompareTo( item ) ) >= 0 )
						{
							if ( compare == 0 )
							{
								// NOTE: This is the scenario that we have the entry in the same version.
								ci.lastAccessTicks = tick;
								result.Add( ci.Entity );
							}
							else
							{
								// NOTE: This is the scenario of a newer version of the entity created in memory.
								//       This might be the fix for the "missing entity" issue for items coming in in the wrong order.
								result.Add( mCreateEntity( item ) );
							}

							continue;
						}

          var entity = mCreateEntity( item );

          mCache[item.ID] = new CacheSlot
          {
            lastAccessTicks = tick,
            Entity = entity
          };

          result.Add( entity );
        }
      }
      finally
      {
        mLock.ExitWriteLock();
      }
    }

    return result;
  }

  public delegate TValue EntityLoader( TSource data );
  private sealed class CacheSlot
  {
    internal long lastAccessTicks;
    internal TValue Entity;
  }
	}
