/*
 * Caches entity wrappers by ID for data objects read from the data layer, guarded by a
 * reader/writer lock. Only read-only objects are cached. Others, and objects older than the cached
 * copy, are wrapped fresh and never stored. Lookups try a read lock first and take the write lock
 * only to insert, checking again after the upgrade. Each hit or insert stamps the entry with
 * CacheTicker.Current, and Maintenance removes entries not touched within the lifetime.
 */
using System.Diagnostics.Contracts;

namespace Galdezo.Server.BLL {

    using Galdezo.Cache;
    using Galdezo.Common;
    using Galdezo.DAL;

    using global::System;
    using global::System.Collections.Generic;
    using global::System.Reflection;
    using global::System.Threading;

    public class EntityCache<TID, TDataObject, TEntity> : CacheBase where TDataObject : DataObject<TID> where TEntity : Entity<TID, TDataObject> {

        #region Private Structures
        /// <summary>
        /// One cache slot: the entity and the ticker value of its last access.
        /// </summary>
        private class element {
            internal Int64 stamp;
            internal TEntity entity;
        }
        #endregion

        /// <summary>The cache</summary>
        private readonly Dictionary<TID, element> data;

        /// <summary>The life time in milliseconds</summary>
        private readonly Int32 lifetime;

        /// <summary>The maximum capacity of the cache.</summary>
        private readonly Int32 capacity;

        /// <summary>A callback to create an entity on a cache miss.</summary>
        private readonly CreateEntity create;

        /// <summary>The reader/writer lock for thread saftey.</summary>
        private readonly ReaderWriterLockSlim @lock = new ReaderWriterLockSlim( LockRecursionPolicy.NoRecursion );

        /// <summary>
        /// Dirty whenever any entry is held.
        /// </summary>
        protected override Boolean Dirty { get { return data.Count > 0; } }

        /// <summary>Delegate to create an entity on a cache miss.</summary>
        /// <param name="data">.NET Database wrapper.</param>
        /// <returns>Entity wrapper.</returns>
        public delegate TEntity CreateEntity( TDataObject data );

        /// <summary>Constructor</summary>
        /// <param name="lifetime">The number of seconds to life an entity since it was last accessed.</param>
        /// <param name="capacity">The number of entries to attempt to pre-allocate.</param>
        /// <param name="create">The creation delegate for a cache miss.</param>
        public EntityCache() : this( 300, 0, CreateDefault ) { }
        public EntityCache( Int32 lifetime ) : this( lifetime, 0, CreateDefault ) { }
        public EntityCache( Int32 lifetime, Int32 capacity ) : this( lifetime, capacity, CreateDefault ) { }
        /// <summary>
        /// Lifetime arrives in seconds and is stored multiplied by 1000, so 14400 becomes
        /// 14,400,000. Capacity only sets initial collection sizes and puts no limit on growth.
        /// </summary>
        public EntityCache( Int32 lifetime, Int32 capacity, CreateEntity create ) {
            this.lifetime = lifetime * 1000;
            this.create = create;
            this.capacity = capacity;
            this.data = new Dictionary<TID, element>( capacity );
        }

        /// <summary>
        /// Builds the entity through its constructor that takes the data object. It returns null
        /// when no such constructor exists and rethrows the constructor's own exception unwrapped.
        /// </summary>
        private static TEntity CreateDefault( TDataObject c ) {
            try {
                ConstructorInfo ctor = typeof(TEntity).GetConstructor( BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.CreateInstance, null, new Type[] { typeof(TDataObject) }, null );
                return ctor != null ? (TEntity)ctor.Invoke( new Object[] { c } ) : default(TEntity);
            }
            catch(TargetInvocationException e) {
                if(e.InnerException != null)
                    global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture( e.InnerException ).Throw(); //Preserving Stack trace when throwing
                else
                    throw;
            }

            return default(TEntity);
        }

        /// <summary>
        /// Looks up by ID only. It never creates an entry and returns null on a miss, while a hit
        /// refreshes the stamp.
        /// </summary>
        public TEntity Get( TID id ) {
            @lock.EnterReadLock();
            try {
                element e;
                if(data.TryGetValue( id, out e )) {
                    e.stamp = CacheTicker.Current;
                    return e.entity;
                }

                return default(TEntity);
            }
            finally {
                @lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Resolves a data object to an entity. It returns the cached one when its CompareTo says
        /// they match, and otherwise caches or builds a new one.
        /// </summary>
        public TEntity Get( TDataObject item ) {
            if(item == null)
                return default(TEntity);

            // Objects that are not read-only are wrapped fresh and never enter the cache.
            if(item.ObjectState != DataObjectState.ReadOnly)
                return create( item );

            @lock.EnterReadLock();
            try {
                element e;
                // Fast path under the shared lock: an entry counts only if CompareTo reports the
                // same version.
                if(data.TryGetValue( item.ID, out e ) && e.entity.CompareTo( item ) == 0) {
                    e.stamp = CacheTicker.Current;
                    return e.entity;
                }
            }
            finally {
                @lock.ExitReadLock();
            }

            @lock.EnterWriteLock();
            try {
                element e;
                Int32 c;
                // Checked again under the write lock because another thread may have inserted
                // between the locks. A miss, or a cached entity that compares lower (older), is
                // replaced by a new entity built from this item.
                if(!data.TryGetValue( item.ID, out e ) || (c = e.entity.CompareTo( item )) < 0) {
                    TEntity n = create( item );
                    data[item.ID] = new element {
                        stamp = CacheTicker.Current,
                        entity = n
                    };

                    return n;
                }

                // Another thread cached this same version in the meantime, so its entity is
                // reused.
                if(c == 0) {
                    e.stamp = CacheTicker.Current;
                    return e.entity;
                }

                return create( item ); //Never cache older objects.
            }
            finally {
                @lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Maps a sequence of data objects to entities, using one read pass and, if needed, one
        /// write pass. Items handled in the write pass are appended after those from the read pass,
        /// so the result order can differ from the input order.
        /// </summary>
        public IEnumerable<TEntity> List( IEnumerable<TDataObject> data ) {
            // Holds read-only items that missed the cache, to be handled under the write lock.
            List<TDataObject> create = new List<TDataObject>( 4 );
            List<TEntity> result = new List<TEntity>( capacity );

            @lock.EnterReadLock();
            try {
                // All hits in this pass share one stamp taken when the lock was acquired.
                Int64 stamp = CacheTicker.Current;

                foreach(TDataObject i in data) {
                    if(i.ObjectState != DataObjectState.ReadOnly) {//Don't place in read cache.
                        result.Add( this.create( i ) );
                        continue;
                    }
                    element e;
                    Int32 c;
                    // A cached entity that compares higher means the item is older; it is wrapped
                    // fresh and the cache keeps the newer entity.
                    if(this.data.TryGetValue( i.ID, out e ) && (c = e.entity.CompareTo( i )) >= 0) {
                        if(c != 0) {
                            result.Add( this.create( i ) );
                            continue;
                        }

                        e.stamp = stamp;
                        result.Add( e.entity );

                        continue;
                    }

                    // A miss, or a cached entity older than the item, is deferred to the write
                    // pass.
                    create.Add( i );
                }
            }
            finally {
                @lock.ExitReadLock();
            }

            if(create.Count > 0) {
                @lock.EnterWriteLock();
                try {
                    Int64 stamp = CacheTicker.Current;

                    foreach(TDataObject i in create) {
                        element e;
                        Int32 c;
                        // Re-checked because other threads may have changed the entry since the
                        // read pass.
                        if(this.data.TryGetValue( i.ID, out e ) && (c = e.entity.CompareTo( i )) >= 0) {
                            if(c != 0) {
                                result.Add( this.create( i ) );
                                continue;
                            }

                            e.stamp = stamp;
                            result.Add( e.entity );

                            continue;
                        }

                        // The new entity replaces any older cached one under the same ID.
                        TEntity n = this.create( i );
                        this.data[i.ID] = new element {
                            stamp = stamp,
                            entity = n
                        };

                        result.Add( n );
                    }
                }
                finally {
                    @lock.ExitWriteLock();
                }
            }

            return result;
        }

        /// <summary>
        /// Expires entries whose last access is at or before now minus the lifetime. Candidates are
        /// collected under the read lock and removed under the write lock.
        /// </summary>
        protected override void Maintenance() {
            List<TID> stale = new List<TID>( data.Count );

            // The threshold is fixed once, so an entry touched after this point survives the
            // recheck below.
            Int64 threshold = CacheTicker.Current - lifetime;
            @lock.EnterReadLock();
            try {
                foreach(KeyValuePair<TID, element> item in data) {
                    if(threshold < item.Value.stamp)
                        continue;

                    stale.Add( item.Key );
                }
            }
            finally {
                @lock.ExitReadLock();
            }

            if(stale.Count <= 0)
                return;

            @lock.EnterWriteLock();
            try {
                foreach(TID id in stale) {
                    element e;
                    // Skips IDs already removed or refreshed by a lookup since the read pass.
                    if(!data.TryGetValue( id, out e ) || threshold < e.stamp)
                        continue;

                    data.Remove( id );
                }
            }
            finally {
                @lock.ExitWriteLock();
            }
        }

    }

}
