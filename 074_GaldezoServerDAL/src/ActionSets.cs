/*
 * Data access for ActionSet records. Reads either query the database directly when the cache
 * behavior is Bypass, or are served from an in-memory dictionary keyed by id. SynchronizeCached
 * keeps that dictionary current by asking the database for changes since the last stored state
 * key. Writes (add, move, modify, remove, copy) always go straight to the database. Every public
 * method first calls CacheScope.Process to obtain the QueryOptions for its query. The cache
 * synchronizer and stateKey are the only shared static state.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using JetBrains.Annotations;

namespace Galdezo.Server.DAL
{
    public static partial class ActionSets
    {
        //
        // GET
        //
        private static readonly String selectFirst = BlockString("0BUCuJ2fHQYu7KZg", 7350);
        /// <summary>
        /// Command text for the uncached List path, run with the parent id as its only parameter.
        /// </summary>
        private static readonly String selectList = BlockString("4giw1GZ8tMVpQP8Y", 7603);
        /// <summary>
        /// Command text for SynchronizeCached; it must return two result sets: one state row, then
        /// the change rows.
        /// </summary>
        private static readonly String selectDfltIn = BlockString("TLxxbN82CG19n3is", 23199);

        //
        // ADD
        //
        private static readonly String insert = BlockString("ASg0xXyMPdNrm8s4", 7705);
        //
        // MOVE
        //
        private static readonly String reorder = BlockString("p4n8DLKoUvizP7TH", 7462);
        //
        // MODIFY
        //
        private static readonly String update = BlockString("l2RcG6kocGyBnWYH", 2103);
        //
        // REMOVE
        //
        private static readonly String delete = BlockString("7dKMjXf19L8nwTgO", 7479);
        //
        // COPY
        //
        private static readonly String copyto = BlockString("xLnHJe6FlmQT_0Gr", 2000);

        /// <summary>
        /// Created in the static constructor with SynchronizeCached as its refresh callback, so it
        /// exists before any member can read it.
        /// </summary>
        private static readonly CacheSynchronizer<Dictionary<Guid, ActionSet>> cache;
        static ActionSets()
        {
            //
            // cache
            //
            cache = new CacheSynchronizer<Dictionary<Guid, ActionSet>>(SynchronizeCached);
        }

        //
        // GET
        //
        private static Dictionary<Guid, ActionSet> Cache(CacheBehavior behavior)
        {
            // When a CacheScope is active, its Get is asked for the entry under CacheKey and may
            // adjust behavior; the lambda loads from the synchronizer if the scope has nothing.
            // With no scope, or a null result from it, the synchronizer is read directly.
            return  CacheScope.Current?.Get(CacheKey, ref behavior, () => cache.Value(ref behavior)) 
                    ?? cache.Value(behavior);
        }

        /// <summary>
        /// Inserts the specified action set into the DMS.
        /// </summary>
        /// <param name="data">The data.</param>
        public static void Add([NotNull] ActionSet data)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            //
            // Doe de database-invoer
            //
            try
            {
                using
                (
                    var reader = Database.Query
                    (
                        insert,
                        QueryHint.SingleRow,
                        options,
                        new SqlParameter(SqlName.Id, data.ID),
                        new SqlParameter(SqlName.Parent, data.Parent),
                        new SqlParameter(SqlName.Name, (Object) data.Name ?? DBNull.Value),
                        new SqlParameter(SqlName.Type, data.Type),
                        new SqlParameter(SqlName.Collection, (Object) data.Collection ?? DBNull.Value),
                        new SqlParameter(SqlName.Enabled, data.Enabled),
                        new SqlParameter(SqlName.Process, data.Process),
                        new SqlParameter(SqlName.Frequency, data.Frequency)
                    )
                )
                {
                    //
                    // controleer of we een record terug krijgen
                    //
                    if (!reader.Read()) throw new DalUnexpectedException();
                    //
                    // Set the new position
                    //
                    data.Position = reader.GetInt32(0);
                }
            }
            catch (SqlException ex)
            {
                // SQL errors are rethrown as whatever Database.RaiseException builds from them, so
                // callers never see a raw SqlException from the insert.
                throw Database.RaiseException(ex);
            }
            //
            // maak alle aanpassingen permanent
            //
            data.ObjectVersion = 0;
            // ObjectVersion is set to 0 here instead of being read back from the database, then
            // Commit is called, the same call Modify makes after a successful update.
            data.Commit();
        }
        /// <summary>
        /// Get a specific <see cref="ActionSet"/> from the data store.
        /// </summary>
        /// <param name="id">The id of the action set that needs to be retrieved.</param>
        /// <param name="behavior">Specifies how the action set will be retrieved from the data store.</param>
        public static ActionSet Get(Guid id, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;
            // behavior and access are passed by ref, so the Bypass check below uses the values as
            // adjusted by the scope.
            CacheScope.Process(ref behavior, ref access, out options);
            //
            // Read the actionset from the database
            //
            if (behavior == CacheBehavior.Bypass)
            {
                using
                (
                    var reader = Database.Query
                    (
                        selectFirst,
                        QueryHint.SingleRow,
                        options | QueryOptions.None,
                        new SqlParameter(SqlName.Id, id)
                    )
                )
                {
                    // Only the first row is used; when the reader has no row, control falls
                    // through and null is returned.
                    if (reader.Read()) return Parse(reader, access);
                }
            }
            else if (Cache(behavior).TryGetValue(id, out var obj)) return obj.Instance<ActionSet>(access);
            //
            // nothing found
            //
            return null;
        }
        /// <summary>
        /// All action sets below the supplied parent
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="behavior"></param>
        /// <returns></returns>
        public static IEnumerable<ActionSet> List(Guid parent, CacheBehavior behavior, CacheAccess access)
        {
            // List is an iterator, so this call and the query run only when enumeration starts,
            // not when List is called. The reader stays open until enumeration ends or the
            // enumerator is disposed.
            QueryOptions options;
            CacheScope.Process(ref behavior, ref access, out options);
            if (behavior == CacheBehavior.Bypass)
            {
                using
                (
                    var reader = Database.Query
                    (
                        selectList,
                        QueryHint.Default,
                        options | QueryOptions.None,
                        new SqlParameter(SqlName.Parent, parent)
                    )
                )
                {
                    while (reader.Read()) yield return Parse(reader, access);
                }
            }
            else
            {
                // The cached path scans every entry and filters on Parent, yielding in dictionary
                // order rather than by Position. Each match is returned through Instance with the
                // requested access.
                foreach (var x in Cache(behavior).Values)
                {
                    if (parent.Equals(x.Parent)) yield return x.Instance<ActionSet>(access);
                }
            }
        }
        /// <summary>
        /// Expects the column order id, parent, name, type, collection, enabled, position, process,
        /// frequency, version. The synchronization rows hold the same fields one column later,
        /// because their column 1 is the change code.
        /// </summary>
        private static ActionSet Parse(SqlDataReader reader, CacheAccess access)
        {
            //
            // Create the action set
            //
            var record = new ActionSet(reader.GetGuid(0))
            {
                Parent = reader.GetGuid(1),
            };
            //
            record.Name = !reader.IsDBNull(2) ? reader.GetString(2) : null;
            record.Type = reader.GetByte(3);
            record.Collection = !reader.IsDBNull(4) ? reader.GetString(4) : null;
            record.Enabled = reader.GetBoolean(5);
            record.Position = reader.GetInt32(6);
            record.Process = reader.GetByte(7);
            record.Frequency = reader.GetByte(8);
            record.ObjectVersion = reader.GetTimestamp(9);
            //
            return record.InstanceSelf<ActionSet>(access);
        }
        //
        // CACHE
        //
        private static Int64 stateKey;

        private static Dictionary<Guid, ActionSet> SynchronizeCached(Object sender, Dictionary<Guid, ActionSet> cached)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            // The options for this query gain the ReadOnly flag.
            using (var reader = Database.Query(selectDfltIn, default(QueryHint), (options | QueryOptions.None | QueryOptions.ReadOnly) & ~QueryOptions.None, new SqlParameter(SqlName.Key, (cached != null) ? stateKey : 0L)))
            {
                if (!reader.Read()) throw new DalUnexpectedException(@"No results when querying state");
                // The new key is stored as soon as it is read, before the change rows are applied.
                stateKey = reader.GetInt64(0);
                //
                var reset = reader.GetBoolean(1) && cached != null;
                //
                if (!reader.NextResult())
                {
                    // Cleared so the next call sends 0, the same key used when nothing is cached,
                    // instead of a key whose changes were never applied.
                    stateKey = 0;
                    throw new DalUnexpectedException(@"Missing results when querying list");
                }
                //
                Int32 count = 0;
                while (reader.Read())
                {
                    // The new dictionary is created on the first row only. It is either a copy of
                    // the old one to apply deltas to, or an empty one sized to the previous count
                    // for a full reload.
                    if (count++ == 0) cached = reset ? new Dictionary<Guid, ActionSet>(cached) : new Dictionary<Guid, ActionSet>(cached?.Count ?? 0);
                    //
                    var eid = reader.GetGuid(0);
                    switch (reader.GetString(1)[0])
                    {
                        case 'I':
                        case 'U':
                            //
                            // Create a clone to export
                            //
                            cached[eid] = new ActionSet(eid)
                            {
                                //
                                Parent = reader.GetGuid(2),
                                Name = !reader.IsDBNull(3) ? reader.GetString(3) : null,
                                Type = reader.GetByte(4),
                                Collection = !reader.IsDBNull(5) ? reader.GetString(5) : null,
                                Enabled = reader.GetBoolean(6),
                                Position = reader.GetInt32(7),
                                Process = reader.GetByte(8),
                                Frequency = reader.GetByte(9),
                                ObjectVersion = reader.GetTimestamp(10),
                            };
                            //
                            continue;
                        default:
                            cached.Remove(eid);
                            continue;
                    }
                }
                // No rows with no reset empties the cache, even when entries were cached. No rows
                // with reset returns the existing instance unchanged.
                if (count == 0 && !reset) cached = new Dictionary<Guid, ActionSet>();
            }
            return cached;
        }
        //
        // MOVE
        //
        public static void Move([NotNull] ActionSet data, Int32 position)
        {
            //
            // verander de positie van het record en pas alle records terzelfder tijd
            //
            QueryOptions options;
            CacheScope.Process(out options);
            // Zero affected rows is treated as an error. data.Position itself is not updated by
            // this method.
            if (Database.Execute
                (
                    reorder,
                    options,
                    new SqlParameter(SqlName.Parent, data.Parent),
                    new SqlParameter(SqlName.Id, data.ID),
                    new SqlParameter(SqlName.Type, data.Type),
                    new SqlParameter(SqlName.Position, position)
                ) == 0) throw new DalUnexpectedException(@"Unexpected result updating action set");
        }
        //
        // MODIFY
        //
        /// <summary>
        /// Modify an existing <see cref="ActionSet"/> from the data store.
        /// </summary>
        /// <param name="data">The data.</param>
        public static void Modify([NotNull] ActionSet data)
        {
            //
            // voer de aanpassing in de datastore door
            //
            var changed = data.Changed();
            // With nothing changed, no query runs and Commit is not called.
            if (changed.Count == 0) return;
            // Only changed fields are appended as values. Changes to other properties such as
            // Type, Parent or Position are not written here.
            var qb = new QueryBuilder(update, new SqlParameter(SqlName.Id, data.ID));
            //
            // verwerk velden
            //
            if (changed.Contains(SqlName.Name)) qb.AddValue(SqlName.Name, data.Name ?? (Object)DBNull.Value);
            if (changed.Contains(SqlName.Enabled)) qb.AddValue(SqlName.Enabled, data.Enabled);
            if (changed.Contains(SqlName.Process)) qb.AddValue(SqlName.Process, data.Process);
            if (changed.Contains(SqlName.Frequency)) qb.AddValue(SqlName.Frequency, data.Frequency);
            if (changed.Contains(SqlName.Collection)) qb.AddValue(SqlName.Collection, data.Collection ?? (Object)DBNull.Value);
            //
            QueryOptions options;
            CacheScope.Process(out options);
            // Commit runs only when a row was affected; zero rows leaves the pending changes in
            // place and raises no error, unlike Move.
            if (Database.Execute(qb.ToString(), options, qb.Parameters) != 0)
                data.Commit();
        }
        //
        // REMOVE
        //
        /// <summary>
        /// Remove an <see cref="ActionSet"/> from the data store.
        /// </summary>
        /// <param name="id">The id of the action set.</param>
        /// <returns><c>true</c> if the action set was removed otherwise, <c>false</c>.</returns>
        public static bool Remove(Guid id)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            // A missing id yields false rather than an exception.
            return Database.Execute(delete, options, new SqlParameter(SqlName.Id, id)) > 0;
        }
        //
        // COPY
        //
        public static Boolean CopyTo(Guid source, Guid target)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            // The source action set id goes in as Id and the target as Parent; the result is true
            // when any row was affected.
            return Database.Execute(copyto, options, new SqlParameter(SqlName.Id, source), new SqlParameter(SqlName.Parent, target)) > 0;
        }
    }
}
