/*
 * Keeps action records in a SQL table, with an in-memory cache as the usual read path. Reads go
 * through a shared dictionary keyed by action ID, unless the caller's behavior is Bypass, in which
 * case the table is queried directly. SynchronizeCache refreshes that dictionary from rows whose
 * timestamp is newer than LastRevision, and it builds a new dictionary rather than editing the one
 * readers already hold. Writes go straight to the database, each one first taking its query
 * options from CacheScope.Process. After a successful insert or update, the in-memory object is
 * committed.
 */
using Galdezo.Cache;
using Galdezo.DAL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Galdezo.Server.DAL
{
    public static class Actions
    {
        #region Constants

        /// <summary>
        /// The batch must return a row whose first column is the stored position, because Add reads
        /// that value back into the object.
        /// </summary>
        private static readonly string Sql_Insert =
            "INSERT INTO [Actions] ([ID], [Parent], [Name], [Type], [Enabled], [Position], [IgnoreErrors], [Context], [Settings]) " +
            "VALUES (@ID, @Parent, @Name, @Type, @Enabled, @Position, @IgnoreErrors, @Context, @Settings); " +
            $"SET @Position = {SqlPosition.Insert}";

        private static readonly string Sql_GetByID =
            $"SELECT {Columns.All} " +
            "FROM [Actions] " +
            "WHERE [ID] = @ID";

        private static readonly string Sql_List =
            $"SELECT {Columns.All} " +
            "FROM [Actions] " +
            "WHERE [Parent] = @Parent " +
            "ORDER BY [Position]";

        /// <summary>
        /// This is a two-part batch. SynchronizeCache first reads the revision marker from the
        /// first result, then reads changed action rows from the second.
        /// </summary>
        private static readonly string Sql_SynchronizeList =
            "SELECT [TS] " +
            "FROM [Types] " +
            "WHERE [ID] = 0x00000003; " +
            $"SELECT {Columns.All} " +
            "FROM [Actions] " +
            "WHERE [TS] > @TS";

        /// <summary>
        /// The update matches on both parent and ID, so an action moved under the wrong parent
        /// affects no rows and makes Move throw.
        /// </summary>
        private static readonly string Sql_Move =
            "UPDATE [Actions] " +
            $"SET [Position] = {SqlPosition.Move} " +
            "WHERE [Parent] = @Parent AND [ID] = @ID";
        
        private static readonly string Sql_Copy =
            "INSERT INTO [Actions] ([ID], [Parent], [Name], [Type], [Enabled], [Position], [IgnoreErrors], [Context], [Settings], [User], [KnowledgeItemID]) " +
            "SELECT NEWID() AS [ID], @Parent AS [Parent], @Name AS [Name], [Type], [Enabled], @Position AS [Position], [IgnoreErrors], [Context], [Settings], [User], [KnowledgeItemID] " +
            "FROM [Actions] " +
            "WHERE [ID] = @ID; " +
            "SELECT SCOPE_IDENTITY()";

        /// <summary>
        /// The {0} slot is filled by QueryBuilder with the assignments for changed fields only.
        /// </summary>
        private static readonly string Sql_Modify =
           "UPDATE [Actions] " +
           "SET {0} WHERE [ID] = @ID";

        private static readonly string Sql_Remove =
            "DELETE FROM [Actions] " +
            "WHERE [ID] = @ID";

        #endregion

        #region Members

        private static long LastRevision;

        /// <summary>
        /// Builds and refreshes the shared dictionary by calling SynchronizeCache with the current
        /// dictionary, or null before the first load.
        /// </summary>
        private static readonly CacheSynchronizer<Dictionary<Guid, Action>> Cache = new CacheSynchronizer<Dictionary<Guid, Action>>(SynchronizeCache);

        /// <summary>
        /// Returns the cached dictionary through the current CacheScope when one exists, which may
        /// change the behavior by reference. Otherwise, or if the scope returns null, it asks the
        /// synchronizer directly.
        /// </summary>
        private static Dictionary<Guid, Action> CacheItems(CacheBehavior defaultBehavior)
        {
            var behavior = defaultBehavior;

            return CacheScope.Current?.Get(DataCategory.Actions, ref behavior, () => Cache.Value(ref behavior)) ?? Cache.Value(behavior);
        }

        #endregion

        #region Methods

        #region Add

        public static void Add(Action data)
        {
            // Only the query options are needed here. Inserts always go to the database.
            CacheScope.Process(out QueryOptions options);

            try
            {
                using (var reader = Database.Query(Sql_Insert, QueryHint.Default, options, new SqlParameter("@ID", data.ID),
                    new SqlParameter("@Parent", data.Parent), new SqlParameter("@Name", data.Name), new SqlParameter("@Type", data.Type), new SqlParameter("@Enabled", data.Enabled),
                    new SqlParameter("@Position", data.Position), new SqlParameter("@IgnoreErrors", data.IgnoreErrors), new SqlParameter("@Context", data.Context), new SqlParameter("@Settings", data.Settings ?? (object)DBNull.Value)))
                {
                    // No returned row means the batch did not report a position, which counts as
                    // an unexpected failure.
                    if (!reader.Read())
                        throw new DalUnexpectedException();

                    data.Position = reader.GetInt32(0);
                }
            }
            catch (SqlException ex)
            {
                // Passes SQL errors through Database.RaiseException and throws whatever it
                // returns, so callers see DAL exceptions rather than SqlException.
                throw Database.RaiseException(ex);
            }

            // The version is reset before Commit because the real row timestamp was not read back.
            data.ObjectVersion = 0;
            data.Commit();
        }

        #endregion

        #region Get

        /// <summary>
        /// Returns the action with the given ID, or null if it is missing.
        /// </summary>
        public static Action Get(Guid id, CacheBehavior behavior, CacheAccess access)
        {
            CacheScope.Process(ref behavior, ref access, out QueryOptions options);

            // A cache miss returns null without falling back to the database. Only Bypass reads
            // the table.
            if (behavior != CacheBehavior.Bypass)
            {
                var cacheItems = CacheItems(behavior);

                if (cacheItems.TryGetValue(id, out Action value))
                    return value.Instance<Action>(access);
            }
            else
                using (var reader = Database.Query(Sql_GetByID, QueryHint.Default, options | QueryOptions.ReadOnly, new SqlParameter("@ID", id)))
                    if (reader.Read())
                        return ReadObject(reader, access);

            return null;
        }

        #endregion

        #region List

        /// <summary>
        /// Yields the direct children of a parent. Because this is an iterator, CacheScope.Process
        /// and the query run only when enumeration starts, not when List is called.
        /// </summary>
        public static IEnumerable<Action> List(Guid parent, CacheBehavior behavior, CacheAccess access)
        {
            CacheScope.Process(ref behavior, ref access, out QueryOptions options);

            if (behavior != CacheBehavior.Bypass)
            {
                var cacheItems = CacheItems(behavior);

                // Cached values are unordered here, unlike the database path, which sorts by
                // Position.
                foreach (Action value in cacheItems.Values)
                    if (parent.Equals(value.Parent))
                        yield return value.Instance<Action>(access);
            }
            else
                using (var reader = Database.Query(Sql_List, QueryHint.Default, options | QueryOptions.ReadOnly, new SqlParameter("@Parent", parent)))
                    while (reader.Read())
                        yield return ReadObject(reader, access);
        }

        /// <summary>
        /// Column indexes 0 to 9 must match the order of the columns in the SELECT.
        /// </summary>
        private static Action ReadObject(SqlDataReader reader, CacheAccess access)
        {
            var row = new Action(reader.GetGuid(0))
            {
                Parent = reader.GetGuid(1),
                Name = reader.GetString(2),
                Type = reader.GetString(3),
                Enabled = reader.GetBoolean(4),
                Position = reader.GetInt32(5),
                IgnoreErrors = reader.GetBoolean(6),
                Context = reader.GetByte(7),
                Settings = !reader.IsDBNull(8) ? reader.GetString(8) : null,
                ObjectVersion = reader.GetTimestamp(9)
            };

            return row.InstanceSelf<Action>(access);
        }

        #endregion

        #region SynchronizeCache

        /// <summary>
        /// Returns the dictionary the cache should hold after applying every changed row.
        /// </summary>
        private static Dictionary<Guid, Action> SynchronizeCache(object state, Dictionary<Guid, Action> data)
        {
            CacheScope.Process(out QueryOptions options);

            using (var reader = Database.Query(Sql_SynchronizeList, QueryHint.Default, (options | QueryOptions.ReadOnly | QueryOptions.None) & ~QueryOptions.ReadOnly, new SqlParameter("@TS", data != null ? LastRevision : 0)))
            {
                if (!reader.Read())
                    throw new DalUnexpectedException("Unable to read the synchronization revision.");

                // The revision is stored before the rows are read. A missing second result resets
                // it to 0 below, so the next sync reloads from scratch.
                LastRevision = reader.GetInt64(0);

                // If true, changes are applied to a copy of the existing dictionary. If false,
                // they are applied to a new empty one, which drops the old contents.
                bool updateContents = reader.GetBoolean(1) && data != null;

                if (!reader.NextResult())
                {
                    LastRevision = 0;
                    throw new DalUnexpectedException("The synchronization result set is missing.");
                }

                int readCount = 0;

                while (reader.Read())
                {
                    // The new dictionary is created on the first row. The dictionary passed in is
                    // never changed, so readers holding it keep a stable snapshot.
                    if (readCount++ == 0)
                        data = updateContents ? new Dictionary<Guid, Action>(data) : new Dictionary<Guid, Action>(data?.Count ?? 0);

                    Guid id = reader.GetGuid(0);

                    // The first character of the second column picks the operation. An empty
                    // string here would throw an index exception.
                    switch (reader.GetString(1)[0])
                    {
                        // Inserts and updates are handled the same way: the entry is replaced with
                        // a new object built from columns 2 to 10.
                        case 'I':
                        case 'U':
                            data[id] = new Action(id)
                            {
                                Parent = reader.GetGuid(2),
                                Name = reader.GetString(3),
                                Type = reader.GetString(4),
                                Enabled = reader.GetBoolean(5),
                                Position = reader.GetInt32(6),
                                IgnoreErrors = reader.GetBoolean(7),
                                Context = reader.GetByte(8),
                                Settings = !reader.IsDBNull(9) ? reader.GetString(9) : null,
                                ObjectVersion = reader.GetTimestamp(10)
                            };
                            continue;

                        // 'D' and any unrecognized letter both remove the ID. Removing an ID that
                        // is absent has no effect.
                        case 'D':
                        default:
                            data.Remove(id);
                            continue;
                    }
                }

                // When there are no changed rows and no update, an empty dictionary is returned.
                // When there are no changed rows during an update, the old instance is returned
                // unchanged.
                if (readCount == 0 && !updateContents)
                    data = new Dictionary<Guid, Action>();
            }

            return data;
        }

        #endregion

        #region Move

        /// <summary>
        /// Only the database row is updated. The object's Position property is left as it was.
        /// </summary>
        public static void Move(Action data, int position)
        {
            CacheScope.Process(out QueryOptions options);

            if (Database.Execute(Sql_Move, options, new SqlParameter("@Parent", data.Parent), new SqlParameter("@ID", data.ID), new SqlParameter("@Position", position)) == 0)
                throw new DalUnexpectedException("The record does not exist or a concurrent update was detected.");
        }

        #endregion

        #region Copy

        public static Guid Copy(Action data, int position, Guid parentId, string newName)
        {
            CacheScope.Process(out QueryOptions options);

            // An empty or null newName is sent as DBNull, so the copy stores a null name.
            using (var reader = Database.Query(Sql_Copy, QueryHint.Default, options, new SqlParameter("@ID", data.ID), new SqlParameter("@Position", position), new SqlParameter("@Parent", parentId), new SqlParameter("@Name", !string.IsNullOrEmpty(newName) ? newName : (object)DBNull.Value)))
            {
                if (!reader.Read())
                    throw new DalUnexpectedException();

                // The first column of the returned row is read as the result ID.
                return reader.GetGuid(0);
            }
        }

        #endregion

        #region Modify

        /// <summary>
        /// Only Name, Enabled, Type, IgnoreErrors, Context and Settings can be written here. Parent
        /// and Position are never updated by this method.
        /// </summary>
        public static void Modify(Action data)
        {
            ICollection<string> fields = data.Changed();

            // No changed fields means there is nothing to send, and the object is not committed.
            if (fields.Count == 0)
                return;

            var query = new QueryBuilder(Sql_Modify, new SqlParameter("@ID", data.ID));

            if (fields.Contains(DataField.Actions_Name))
                query.AddValue(DataField.Actions_Name, data.Name);

            if (fields.Contains(DataField.Actions_Enabled))
                query.AddValue(DataField.Actions_Enabled, data.Enabled);

            if (fields.Contains(DataField.Actions_Type))
                query.AddValue(DataField.Actions_Type, data.Type);

            if (fields.Contains(DataField.Actions_IgnoreErrors))
                query.AddValue(DataField.Actions_IgnoreErrors, data.IgnoreErrors);

            if (fields.Contains(DataField.Actions_Context))
                query.AddValue(DataField.Actions_Context, data.Context);

            if (fields.Contains(DataField.Actions_Settings))
                query.AddValue(DataField.Actions_Settings, data.Settings ?? (object)DBNull.Value);

            CacheScope.Process(out QueryOptions options);

            // If no rows are affected, for example because the ID was deleted, the method returns
            // quietly and the pending changes stay uncommitted.
            if (Database.Execute(query.ToString(), options, query.Parameters) == 0)
                return;

            data.Commit();
        }

        #endregion

        #region Remove

        /// <summary>
        /// Returns true if at least one row was deleted, and false if the ID does not exist.
        /// </summary>
        public static bool Remove(Guid id)
        {
            CacheScope.Process(out QueryOptions options);

            return Database.Execute(Sql_Remove, options, new SqlParameter("@ID", id)) > 0;
        }

        #endregion

        #endregion
    }
}
