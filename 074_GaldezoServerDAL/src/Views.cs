/*
 * Reads and writes rows of the Galdezo View table through the Database helper, and keeps a
 * process-wide dictionary of views keyed by ID that a CacheSynchronizer refreshes through
 * _synchronizeViews. Get and List query the table directly when the resolved behavior is Bypass.
 * Otherwise they serve instances from that dictionary, preferring the one held by the current
 * CacheScope. Refreshes are incremental: _viewsVersion holds the last state version seen and is
 * sent with each refresh. Each public method calls CacheScope.Process to settle query options
 * before any database call.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using DV = Galdezo.Server.DAL.View;

using Galdezo.DAL;
using Galdezo.Cache;

namespace Galdezo.Server.DAL
{
    public static class Views
    {
        private static long _viewsVersion;
        /// <summary>
        /// _synchronizeViews builds each new dictionary from the one handed to it as origin.
        /// </summary>
        private static readonly CacheSynchronizer<Dictionary<Guid, DV>> _views = new CacheSynchronizer<Dictionary<Guid, DV>>(_synchronizeViews);

        private static readonly string _queryAdd = "INSERT INTO [Galdezo].[View](ViewID, Parent, Name, Builtin, EntityType, SubType, Description, Settings) VALUES(@ViewID, @Parent, @Name, @Builtin, @EntityType, @SubType, @Description, @Settings)";
        private static readonly string _queryGet = "SELECT [Galdezo].[View].ViewID, Parent, Name, Builtin, EntityType, SubType, Description, Settings, ObjectVersion FROM [Galdezo].[View] WHERE [Galdezo].[View].ViewID = @ViewID";
        private static readonly string _queryList = "SELECT [Galdezo].[View].ViewID, Parent, Name, Builtin, EntityType, SubType, Description, Settings, ObjectVersion FROM [Galdezo].[View] WHERE Parent IN (SELECT Value FROM @Parents)";
        private static readonly string _listViews = "SELECT ObjectVersion, HasDependencyChanges FROM [Galdezo].[ViewState] SELECT [Galdezo].[View].ViewID, Parent, Name, Builtin, EntityType, SubType, Description, Settings, ObjectVersion FROM [Galdezo].[ViewStateChanges] LEFT JOIN [Galdezo].[View] ON [Galdezo].[View].ViewID = [Galdezo].[ViewStateChanges].ViewID WHERE ObjectVersion = @ObjectVersion";
        /// <summary>
        /// QueryBuilder fills {0} in Modify with the SET list for the changed columns.
        /// </summary>
        private static readonly string _updateSkeleton = "UPDATE [Galdezo].[View] SET {0} WHERE [Galdezo].[View].ViewID = @ViewID";
        private static readonly string _queryRemove = "DELETE FROM [Galdezo].[View] WHERE [Galdezo].[View].ViewID = @ViewID";

        private static Dictionary<Guid, DV> _getViews(CacheBehavior behavior)
        {
            // Inside a CacheScope the dictionary is requested under the key Views, with the shared
            // synchronizer as the factory; behavior is passed by ref, so the scope can change it.
            Dictionary<Guid, DV> views = CacheScope.Current?.Get<Dictionary<Guid, DV>>(@"Views", ref behavior, () => _views.Value(ref behavior));

            // With no current scope, or when the scope yields null, the shared synchronizer is
            // read directly.
            if (views == null)
                views = _views.Value(behavior);

            return views;
        }

        public static void Add(DV data)
        {
            QueryOptions queryOptions;

            {
                CacheScope.Process(out queryOptions);

                // Optional text columns are sent as DBNull when null, because a SqlParameter whose
                // value is null is not sent as SQL NULL.
                Database.Execute(_queryAdd, queryOptions, new SqlParameter(@"ViewID", data.ID), new SqlParameter(@"Parent", data.Parent), new SqlParameter(@"Name", data.Name), new SqlParameter(@"Builtin", data.Builtin), new SqlParameter(@"EntityType", data.EntityType), new SqlParameter(@"SubType", data.SubType ?? (object) DBNull.Value), new SqlParameter(@"Description", data.Description ?? (object) DBNull.Value), new SqlParameter(@"Settings", data.Settings ?? (object) DBNull.Value));

                // The new row is given version 0 locally instead of reading back the database
                // timestamp.
                data.ObjectVersion = 0ul;
            }

            // Commit is reached only if Execute returns normally; an exception leaves data
            // uncommitted.
            data.Commit();
        }

        public static DV Get(Guid id, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions queryOptions;

            {
                // The scope can override both behavior and access, so the Bypass test below uses
                // the resolved values.
                CacheScope.Process(ref behavior, ref access, out queryOptions);

                if (behavior == CacheBehavior.Bypass)
                {
                    using (SqlDataReader reader = Database.Query(_queryGet, QueryHint.Default, queryOptions | QueryOptions.None, new SqlParameter(@"ViewID", id)))
                    {
                        if (reader.Read())
                            return _instance(reader, access);
                    }
                }
                else
                {
                    DV value;

                    // Callers receive value.Instance<DV>(access) rather than the cached entry
                    // itself.
                    if (_getViews(behavior).TryGetValue(id, out value))
                        return value.Instance<DV>(access);
                }

                return null;
            }
        }

        /// <summary>
        /// As an iterator, none of this runs, CacheScope.Process included, until the caller first
        /// enumerates, so the scope in effect at enumeration time is the one used.
        /// </summary>
        public static IEnumerable<DV> List(ICollection<Guid> parents, CacheBehavior behavior, CacheAccess access)
        {
            {
                QueryOptions queryOptions;
                CacheScope.Process(ref behavior, ref access, out queryOptions);

                if (behavior == CacheBehavior.Bypass)
                {
                    // Parents go to the server as a table-valued parameter, and the reader stays
                    // open until enumeration finishes or the enumerator is disposed.
                    using (var reader = Database.Query(_queryList, QueryHint.Default, queryOptions | QueryOptions.None, TableTypeParameters.List(@"Parents", parents)))
                    {
                        while (reader.Read())
                            yield return _instance(reader, access);
                    }
                }
                else
                {
                    Dictionary<Guid, DV> source;

                    using (IEnumerator<DV> enumerator = (source = _getViews(behavior)).Values.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            DV data = enumerator.Current;

                            // Filtering happens in memory, calling parents.Contains once per
                            // cached view, so the cost depends on the collection type passed in;
                            // an empty collection yields nothing.
                            if (parents.Contains(data.Parent))
                                yield return data.Instance<DV>(access);
                        }
                    }                    
                }
            }
        }

        private static DV _instance(SqlDataReader reader, CacheAccess access)
        {
            // Ordinals 0 to 8 follow the select list of _queryGet and _queryList; columns 5 to 7
            // may be NULL and then become null strings.
            DV value = new DV(reader.GetGuid(0)) { Parent = reader.GetGuid(1), Name = reader.GetString(2), Builtin = reader.GetBoolean(3), EntityType = reader.GetByte(4), SubType = !reader.IsDBNull(5) ? reader.GetString(5) : null, Description = !reader.IsDBNull(6) ? reader.GetString(6) : null, Settings = !reader.IsDBNull(7) ? reader.GetString(7) : null, ObjectVersion = reader.GetTimestamp(8) };

            return value.InstanceSelf<DV>(access);
        }

        private static Dictionary<Guid, DV> _synchronizeViews(object state, Dictionary<Guid, DV> origin)
        {
            {
                QueryOptions queryOptions;
                CacheScope.Process(out queryOptions);

                // With no origin, version 0 is sent whatever _viewsVersion holds.
                using (SqlDataReader reader = Database.Query(_listViews, QueryHint.Default, (queryOptions | QueryOptions.None | QueryOptions.None) & ~(QueryOptions.None), new SqlParameter(@"ObjectVersion", origin != null ? _viewsVersion : 0)))
                {
                    if (!reader.Read())
                        throw new DalUnexpectedException("Hm? No state information? That can't be right!");

                    _viewsVersion = reader.GetInt64(0);

                    // With dependency changes and an existing origin, change rows are applied to a
                    // copy of origin; otherwise the result is built from the change rows alone.
                    bool fixedResults = reader.GetBoolean(1) && origin != null;

                    if (!reader.NextResult())
                    {
                        // Resetting makes the next refresh request version 0.
                        _viewsVersion = 0;

                        throw new DalUnexpectedException("Expected result set went missing!");
                    }

                    int results = 0;

                    while (reader.Read())
                    {
                        // The new dictionary is created on the first row only; with fixedResults
                        // and no rows, origin itself is returned unchanged.
                        if (results++ == 0)
                            origin = fixedResults ? new Dictionary<Guid, DV>(origin) : new Dictionary<Guid, DV>(origin != null ? origin.Count : 0);

                        Guid id = reader.GetGuid(0);

                        switch (reader.GetString(1)[0])
                        {
                            case 'U': // update
                            case 'I': // insert
                                origin[id] = new DV(id) { Parent = reader.GetGuid(2), Name = reader.GetString(3), Builtin = reader.GetBoolean(4), EntityType = reader.GetByte(5), SubType = !reader.IsDBNull(6) ? reader.GetString(6) : null, Description = !reader.IsDBNull(7) ? reader.GetString(7) : null, Settings = !reader.IsDBNull(8) ? reader.GetString(8) : null, ObjectVersion = reader.GetTimestamp(9) };
                                break;
                            case 'D': // delete
                            default:
                                origin.Remove(id);
                                break;
                        }
                    }

                    // When there are no rows and fixedResults is false, the result is an empty
                    // dictionary, so no cached views remain.
                    if (results == 0 && !fixedResults)
                        origin = new Dictionary<Guid, DV>();
                }
            }

            return origin;
        }

        public static void Modify(DV data)
        {
            // With no changed properties, no query is sent and Commit is not called.
            ICollection<string> changed = data.Changed();

            if (changed.Count == 0)
                return;

            QueryBuilder builder = new QueryBuilder(_updateSkeleton, new SqlParameter(@"ViewID", data.ID));

            // Only Name, Description and Settings are written; other changed properties never
            // reach the UPDATE.
            if (changed.Contains(@"Name"))
                builder.AddValue(@"Name", data.Name);

            if (changed.Contains(@"Description"))
                builder.AddValue(@"Description", data.Description ?? (object) DBNull.Value);

            if (changed.Contains(@"Settings"))
                builder.AddValue(@"Settings", data.Settings ?? (object) DBNull.Value);

            QueryOptions queryOptions;

            {
                CacheScope.Process(out queryOptions);

                // Zero affected rows means no row matched the ID; returning before Commit leaves
                // the changes pending on data.
                if (Database.Execute(builder.ToString(), queryOptions, builder.Parameters) == 0)
                    return;
            }

            data.Commit();
        }

        public static bool Remove(Guid id)
        {
            QueryOptions queryOptions;

            {
                CacheScope.Process(out queryOptions);

                // True only when at least one row was deleted; a missing ID gives false rather
                // than an exception.
                return Database.Execute(_queryRemove, queryOptions, new SqlParameter(@"ViewID", id)) > 0;
            }
        }
    }
}
