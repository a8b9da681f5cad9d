/*
 * Reads and writes FilterSet rows through SQL text and keeps an in-memory dictionary of all of
 * them, keyed by ID. Get and List either query the database directly when the effective behavior
 * is Bypass, or read from that dictionary, which Cache obtains from the ambient CacheScope or from
 * the shared synchronizer. The synchronizer calls Synchronize, which applies a change set to the
 * previous dictionary and keeps a timestamp in a static field for the next round. Every public
 * method first calls CacheScope.Process to get query options, and Get and List also let it adjust
 * the requested behavior and access.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using static System.FormattableString;

using Galdezo.Cache;
using Galdezo.DAL;


namespace Galdezo.Server.DAL {
    public static class FilterSets {
        /// <summary>
        /// Timestamp from the last synchronization header; it is sent back on the next call to
        /// Synchronize, but only while a current dictionary exists.
        /// </summary>
        static long _Timestamp;

        static readonly string
            qGet = Invariant($@"
declare @stamp binary(8);

select
    @stamp = [{Table.FilterSet.ObjectVersion}]
from [{Table.FilterSet}]
where
    [{Table.FilterSet.ID}] = @id;

insert into [{Audit.FilterSet}]
(
    [{Audit.FilterSet.ID}],
    [{Audit.FilterSet.Parent}],
    [{Audit.FilterSet.Source}]
)
select
    [{Table.FilterSet.ID}],
    [{Table.FilterSet.Parent}],
    'U'
from [{Table.FilterSet}]
where
    [{Table.FilterSet.ID}] = @id;

select
    [{Table.FilterSet.Parent}],
    [{Table.FilterSet.ObjectVersion}]
from [{Table.FilterSet}]
where
    [{Table.FilterSet.ID}] = @id;
"),
            qFetch = Invariant($@"
insert into [{Audit.FilterSet}]
(
    [{Audit.FilterSet.ID}],
    [{Audit.FilterSet.Parent}],
    [{Audit.FilterSet.Source}]
)
select
    fs.[{Table.FilterSet.ID}],
    fs.[{Table.FilterSet.Parent}],
    'U'
from [{Table.FilterSet}] fs
where
    '00000000-0000-0000-0000-000000000000' = @login
    or exists (
        select * from [{Table.Filter}] gf
        where
            gf.[{Table.Filter.FilterSet}] = fs.[{Table.FilterSet.ID}]
            and exists (
                select * from [{Table.Device}] d
                where
                    d.[{Table.Device.Parent}] = gf.[{Table.Filter.Value}]
                    and exists (
                        select * from [{View.OperatorInDevice}] fo
                        where
                            fo.[{View.OperatorInDevice.Operator}] = @login
                            and fo.[{View.OperatorInDevice.Device}] = d.[{Table.Device.ID}]
                    )
            )
    );

select
    [{Table.FilterSet.ID}],
    [{Table.FilterSet.Parent}],
    [{Table.FilterSet.ObjectVersion}]
from [{Table.FilterSet}];
"),
            qList = Invariant($@"
select
    [{Table.FilterSet.ID}],
    [{Table.FilterSet.Parent}],
    [{Table.FilterSet.ObjectVersion}]
from [{Table.FilterSet}]
where
    [{Table.FilterSet.Parent}] = @parent;
"),
            qPost = Invariant($@"
insert [{Table.FilterSet}]
(
    [{Table.FilterSet.ID}],
    [{Table.FilterSet.Parent}]
)
values
(
    @id,
    @parent
);
"),
            qDelete = Invariant($@"
delete from [{Table.FilterSet}] where [{Table.FilterSet.ID}] = @id;
");

        /// <summary>
        /// Shared synchronizer whose dictionary is built and refreshed by Synchronize.
        /// </summary>
        static readonly CacheSynchronizer<Dictionary<Guid, FilterSet>> _Cache =
            new CacheSynchronizer<Dictionary<Guid, FilterSet>>(Synchronize);

        /// <summary>
        /// Prefers the ambient CacheScope, keyed by this class's full name, with the synchronizer
        /// as the factory. With no scope, or a null result, it falls back to the synchronizer,
        /// using the behavior the scope may have changed.
        /// </summary>
        static Dictionary<Guid, FilterSet> Cache(CacheBehavior behavior) {
            Dictionary<Guid, FilterSet> result =
                CacheScope.Current?.Get(typeof(FilterSets).FullName, ref behavior,
                                        () => _Cache.Value(ref behavior));
            if (result == null)
                result = _Cache.Value(behavior);

            return result;
        }

        public static void Add(FilterSet data) {
            CacheScope.Process(out var options); // pre-commit actions

            Database.Execute(qPost, options, new SqlParameter("id", data.ID),
                             new SqlParameter("parent", data.Parent));

            // Version and Commit are set only after the insert returns, so an insert that throws
            // leaves the object uncommitted.
            data.ObjectVersion = 0;

            data.Commit();
        }

        public static FilterSet Get(Guid id, CacheBehavior behavior, CacheAccess access) {
            CacheScope.Process(ref behavior, ref access, out var options); // pre-fetch actions

            // Both branches fall through to return null when no row is read or the ID is not in
            // the dictionary.
            if (behavior == CacheBehavior.Bypass)
                using (var rsp =
                    Database.Query(qGet, QueryHint.Default, options | QueryOptions.None, (new SqlParameter("id", id)))) {
                    if (rsp.Read())
                        return read(rsp, access);
                }
            else
                if (Cache(behavior).TryGetValue(id, out var data))
                return data.Instance<FilterSet>(access);

            return null;
        }

        /// <summary>
        /// This is an iterator, so Process and the query run only when enumeration starts, and in
        /// the Bypass branch the reader stays open until enumeration ends.
        /// </summary>
        public static IEnumerable<FilterSet> List(Guid parent, CacheBehavior behavior, CacheAccess access) {
            CacheScope.Process(ref behavior, ref access, out var options); // pre-fetch actions

            if (behavior == CacheBehavior.Bypass)
                using (var rsp =
                    Database.Query(qList, QueryHint.Default, options | QueryOptions.None, (new SqlParameter("parent", parent)))) {
                    while (rsp.Read())
                        yield return read(rsp, access);
                }
            else
                foreach (var data in Cache(behavior).Values.Where(j => parent.Equals(j.Parent)))
                    yield return data.Instance<FilterSet>(access);
        }

        /// <summary>
        /// Expects the column order ID, Parent, version. The ID-only constructor creates the object
        /// in the ReadOnly state before the requested access is applied.
        /// </summary>
        static FilterSet read(SqlDataReader rsp, CacheAccess access) {
            FilterSet
                result = new FilterSet(rsp.GetGuid(0)) {
                    Parent = rsp.GetGuid(1)
                };

            result.ObjectVersion = rsp.GetTimestamp(2);
            return result.InstanceSelf<FilterSet>(access);
        }

        static Dictionary<Guid, FilterSet> Synchronize(object _, Dictionary<Guid, FilterSet> curr) {
            CacheScope.Process(out var options);

            QueryOptions
            opts = (options | QueryOptions.None | QueryOptions.None) & ~QueryOptions.None;
            QueryHint hint = QueryHint.Default;
            Dictionary<Guid, FilterSet> result = curr;

            // With no current dictionary, 0 is sent instead of the stored timestamp.
            using (var rsp = Database.Query(qFetch, hint, opts, new SqlParameter("login", curr != null ? _Timestamp : 0L))) {
                if (!rsp.Read())
                    throw new DalUnexpectedException("Synchronization header is missing.");

                _Timestamp = rsp.GetInt64(0);
                // The old entries can be kept only if the header allows it and there is a
                // dictionary to keep.
                bool keep = rsp.GetBoolean(1) && curr != null;

                if (!rsp.NextResult()) {
                    // Cleared so a later round does not send a timestamp whose changes were never
                    // applied.
                    _Timestamp = 0;
                    throw new DalUnexpectedException("Synchronization changes are missing.");
                }

                int count = 0;
                while (rsp.Read()) {
                    // The new dictionary is made only on the first change row, so with no rows the
                    // same curr instance is returned. For example, if curr holds 3 entries, keep
                    // is true and the rows are U for A and D for B, the result is a copy of the 3
                    // entries with A replaced and B removed.
                    if (count++ == 0)
                        result = keep
                            ? new Dictionary<Guid, FilterSet>(curr)
                            : new Dictionary<Guid, FilterSet>(curr?.Count ?? 0);

                    Guid id = rsp.GetGuid(0);
                    // Only the first character of the kind matters. 'I' and 'U' insert or replace
                    // the entry, and any other value removes it.
                    switch (rsp.GetString(1)[0]) {
                    case 'I':
                    case 'U':
                        result[id] = new FilterSet(id) {
                            Parent = rsp.GetGuid(2)
                        };
                        result[id].ObjectVersion = rsp.GetTimestamp(3);
                        break;
                    case 'D':
                    default:
                        result.Remove(id);
                        break;
                    }
                }

                // With no change rows and nothing to keep, the result is emptied rather than left
                // as curr.
                if (count == 0 && !keep)
                    result = new Dictionary<Guid, FilterSet>();
            }

            return result;
        }

        public static bool Remove(Guid id) {
            CacheScope.Process(out var options);
            // Returns false when no row matched the ID.
            return Database.Execute(qDelete, options, new SqlParameter("id", id)) > 0;
        }
    }
}
