/*
 * Reads and writes tag records in the [sys].[tag] table: insert, fetch by id, list by parent,
 * partial update and delete. Reads either query the database directly when the behavior is Bypass,
 * or go through an in-memory dictionary keyed by id. That dictionary is kept current by
 * _Synchronize, which uses SQL Server change tracking and the stored version number in
 * _cacheObjectVersion. Each public method first calls CacheScope.Process to get its query options,
 * and reads also let it adjust behavior and access. Add, Modify and Remove do not touch the
 * dictionary, so cached reads see their effect only after a later synchronization.
 */
using Galdezo.Cache;
using Galdezo.DAL;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace Galdezo.Server.DAL
{
    public static partial class Tags
    {
        #region Properties

        private static long _cacheObjectVersion = 0;

        /// <summary>
        /// Built with _Synchronize as the function that creates or updates the tag dictionary;
        /// _Cache reads its value.
        /// </summary>
        private static readonly CacheSynchronizer<Dictionary<Guid, Tag>> _cacheSynchronizer = new CacheSynchronizer<Dictionary<Guid, Tag>>(_Synchronize);

        #endregion

        #region Methods

        private static Dictionary<Guid, Tag> _Cache(CacheBehavior behavior)
        {
            // Tries the current CacheScope first under the key "Tag.byID", handing it a factory
            // that asks the synchronizer; behavior is passed by ref so the scope can change it
            // before the fallback below uses it.
            var result = CacheScope.Current?.Get("Tag.byID", ref behavior, () => _cacheSynchronizer.Value(ref behavior));

            // Covers both a missing scope and a scope that yields null by asking the synchronizer
            // directly.
            if (result == null)
                result = _cacheSynchronizer.Value(behavior);

            return result;
        }

        #region Add

        private static readonly string _AddCommand =
            "INSERT INTO [@controlDB].[sys].[tag] " +
            "([id], [parent], [type], [builtin], [managed], [icon], [name], [color], [description]) VALUES " +
            "(@id, @parent, @type, @builtin, @managed, @icon, @name, @color, @description)";

        public static void Add(Tag data)
        {
            QueryOptions options;

            CacheScope.Process(out options);

            // Op basis van de opgegeven object van het type Tag wordt er een INSERT query opgesteld. Deze wordt
            // meteen ook uitgevoerd.
            Database.Execute(_AddCommand, options,
                             new SqlParameter("@id", data.ID),
                             new SqlParameter("@parent", data.Parent),
                             new SqlParameter("@type", data.Type),
                             new SqlParameter("@builtin", data.Builtin),
                             new SqlParameter("@managed", data.Managed),
                             new SqlParameter("@icon", (object)data.Icon ?? DBNull.Value),
                             new SqlParameter("@name", data.Name),
                             new SqlParameter("@color", (object)data.Color ?? DBNull.Value),
                             new SqlParameter("@description", (object)data.Description ?? DBNull.Value));

            // Het gecachte bestaat uit deze reeds bekende interfaces - door het toevoegen verliest deze zijn waarde.
            data.ObjectVersion = 0;

            // Reached only when Execute returns without throwing, so a failed insert leaves the
            // object uncommitted.
            data.Commit();
        }

        #endregion
        #region Get

        private static readonly string _GetCommand =
            "SELECT * " +
            "FROM [@controlDB].[sys].[tag] " +
            "WHERE ([id] = @id)";

        public static Tag Get(Guid id, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;

            // The switch below uses the behavior and access as adjusted by the scope, not
            // necessarily the caller's values.
            CacheScope.Process(ref behavior, ref access, out options);

            switch (behavior)
            {
                case CacheBehavior.Bypass:
                {
                    // OR-ing with None leaves the options unchanged; only the first matching row
                    // is read, and when none exists control falls through to the final null.
                    using (var reader = Database.Query(_GetCommand, QueryHint.Default, options | QueryOptions.None, new SqlParameter("@id", id))) 
                    {
                        if (reader.Read())
                            return _Instance(reader, access);
                    }
                }
                break;
                default:
                {
                    Tag tag;

                    // Cached tags are handed out through Instance with the requested access
                    // instead of returning the shared dictionary entry itself.
                    if (_Cache(behavior).TryGetValue(id, out tag))
                        return tag.Instance<Tag>(access);
                }
                break;
            }

            return null;
        }

        #endregion
        #region List

        private static readonly string _ListCommand =
            "SELECT * " +
            "FROM [@controlDB].[sys].[tag] " +
            "WHERE (0 <> dbo.fn_controlInSetExpression([parent], @parents))";

        /// <summary>
        /// This is an iterator, so nothing here runs, not even CacheScope.Process, until the caller
        /// starts enumerating; in the Bypass case the reader stays open until enumeration ends or
        /// is disposed.
        /// </summary>
        public static IEnumerable<Tag> List(ICollection<Guid> parents, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;

            CacheScope.Process(ref behavior, ref access, out options);

            switch (behavior)
            {
                case CacheBehavior.Bypass:
                {
                    // The parent ids travel as a table-valued parameter and the filtering is done
                    // by the SQL function in _ListCommand.
                    using (var reader = Database.Query(_ListCommand, QueryHint.Default, options | QueryOptions.None,
                                                       TableTypeParameters.List("@parents", parents)))
                        while (reader.Read())
                            yield return _Instance(reader, access);
                }
                break;
                default:
                {
                    // Scans every cached tag and keeps those whose Parent is in parents; an empty
                    // parents collection yields nothing.
                    foreach (var entity in _Cache(behavior).Values)
                        if (parents.Contains(entity.Parent))
                            yield return entity.Instance<Tag>(access);
                }
                break;
            }
        }

        #endregion
        #region Instance

        /// <summary>
        /// Relies on SELECT * returning the columns in the order id, parent, type, builtin,
        /// managed, icon, name, color, description, with the version at ordinal 9; icon, color and
        /// description may be NULL and become null here.
        /// </summary>
        private static Tag _Instance(SqlDataReader input, CacheAccess access)
        {
            Tag result = new Tag(input.GetGuid(0))
                                 {
                                     Parent = input.GetGuid(1),
                                     Type = input.GetByte(2),
                                     Builtin = input.GetBoolean(3),
                                     Managed = input.GetBoolean(4),
                                     Icon = input.IsDBNull(5) ? (Guid?)null : input.GetGuid(5),
                                     Name = input.GetString(6),
                                     Color = input.IsDBNull(7) ? null : input.GetString(7),
                                     Description = input.IsDBNull(8) ? null : input.GetString(8),
                                     ObjectVersion = input.GetTimestamp(9)
                                 };

            return result.InstanceSelf<Tag>(access);
        }

        #endregion
        #region Synchronize

        private static readonly string _SynchronizeCommand =
            "SELECT dbo.fn_controlObjectVersion(), CONVERT(BIT, dbo.fn_controlIsChanged(@objectVersion)); " +
            "SELECT [id]," +
                   "CASE " +
                       "WHEN ([changeTracking].[SYS_CHANGE_OPERATION] = 'D') THEN 'D' " +
                       "WHEN ([object].[sys_change_version] = [changeTracking].[SYS_CHANGE_VERSION]) THEN 'I' " +
                       "ELSE 'U' " +
                   "END," +
                   "[object].[parent], " +
                   "[object].[type], " +
                   "[object].[builtin], " +
                   "[object].[managed], " +
                   "[object].[icon], " +
                   "[object].[name], " +
                   "[object].[color], " +
                   "[object].[description], " +
                   "CONVERT(BIGINT, [object].[sys_change_version]) " +
            "FROM ([@controlDB].[sys].[tag] [object] RIGHT OUTER JOIN " +
                   "CHANGETABLE(CHANGES [@controlDB].[sys].[tag], @objectVersion) [changeTracking] " +
                   "ON [object].[id] = [changeTracking].[id]) " +
            "WHERE (NOT [object].[parent] IS NULL) " + //Filter user-tags.
            "OPTION (KEEPFIXED PLAN)";

        // Deze ernstig complexe methode zorgt ervoor, dat elk element alleen indien nodig uit de database wordt geladen.
        private static Dictionary<Guid, Tag> _Synchronize(object state, Dictionary<Guid, Tag> cache)
        {
            QueryOptions options;

            CacheScope.Process(out options);

            // Adding ReadOnly and then masking it out yields the scope's options with ReadOnly
            // cleared: for example, options of ReadOnly alone become None.
            using (var reader = Database.Query(_SynchronizeCommand, default(QueryHint),
                                               (options | QueryOptions.None | QueryOptions.ReadOnly) & ~QueryOptions.ReadOnly, 
                                               new SqlParameter("@objectVersion", cache != null ? _cacheObjectVersion : 0)))
            {
                if (!reader.Read())
                    throw new DalUnexpectedException("No result");

                // The new version is stored before the change rows are read, so later syncs ask
                // only for changes after it.
                _cacheObjectVersion = reader.GetInt64(0);

                // Incremental only when the database reports changes and a previous dictionary
                // exists to update.
                bool incremental = (reader.GetBoolean(1) && (cache != null));

                if (!reader.NextResult()) //SemiJoin met gewijzigde records
                {
                    // Resetting to 0 makes the next call request the full change set instead of
                    // trusting a version whose rows were never applied.
                    _cacheObjectVersion = 0;

                    throw new DalUnexpectedException("Inconsistent result");
                }

                int i = 0;

                while (reader.Read())
                {
                    // The copy is made only when the first row arrives. In incremental mode the
                    // old entries are copied, so with 3 cached tags and one U row the copy keeps 3
                    // entries with one replaced. Otherwise the new dictionary starts empty, sized
                    // to the old count.
                    if (i++ == 0)
                        // When the reads goes bad we can't have the cache partially cleared. Therefor we clone the cache
                        // to get it as close as possible to the moment the reads finish.
                        cache = incremental ? new Dictionary<Guid, Tag>(cache) : new Dictionary<Guid, Tag>((cache != null) ? cache.Count : 0);

                    Guid id = reader.GetGuid(0);

                    // Only the first character of the operation label is examined; any other
                    // character leaves the dictionary untouched.
                    switch (reader.GetString(1)[0])
                    {
                        case 'I':
                        case 'U':
                            // Insert and update are handled alike: the indexer adds or overwrites
                            // the entry for this id.
                            cache[id] = new Tag(id) 
                                                {
                                                    Parent = reader.GetGuid(2),
                                                    Type = reader.GetByte(3),
                                                    Builtin = reader.GetBoolean(4),
                                                    Managed = reader.GetBoolean(5),
                                                    Icon = reader.IsDBNull(6) ? (Guid?)null : reader.GetGuid(6),
                                                    Name = reader.GetString(7),
                                                    Color = reader.IsDBNull(8) ? null : reader.GetString(8),
                                                    Description = reader.IsDBNull(9) ? null : reader.GetString(9),
                                                    ObjectVersion = reader.GetTimestamp(10)
                                                };
                            break;
                        case 'D':
                            // Removing an id that is not cached does nothing.
                            cache.Remove(id);
                            break;
                    }
                }

                // With no rows and no incremental update, an empty dictionary is returned. With no
                // rows in incremental mode, the dictionary passed in is returned unchanged.
                if ((i == 0) && !incremental)
                    cache = new Dictionary<Guid, Tag>();
            }

            return cache;
        }

        #endregion
        #region Modify

        private static readonly string _ModifyCommand =
            "UPDATE [sys].[tag] " +
            "SET @values " +
            "WHERE ([id] = @id)";

        public static void Modify(Tag data)
        {
            // Holds the lowercase column names changed on the object; an empty set returns below
            // without touching the database.
            var changed = data.Changed();

            if (changed.Count == 0)
                return;

            // Bij het wijzigen van een Tag kunnen er hele specifieke wijzigingen gemaakt worden. Deze kunnen niet
            // in een overkoepelend statement ondergebracht worden. Op basis van wijzigingen wordt er een UPDATE
            // query opgesteld. Deze wordt meteen ook uitgevoerd, mits er een wijziging is.
            var query = new QueryBuilder(_ModifyCommand, new SqlParameter("@id", data.ID));

            if (changed.Contains("type"))
                query.AddValue("type", data.Type);

            if (changed.Contains("builtin"))
                query.AddValue("builtin", data.Builtin);

            if (changed.Contains("managed"))
                query.AddValue("managed", data.Managed);

            // A null icon is written as DBNull so the column becomes NULL.
            if (changed.Contains("icon"))
                query.AddValue("icon", data.Icon == null ? (object)DBNull.Value : (object)data.Icon);

            if (changed.Contains("name"))
                query.AddValue("name", data.Name);

            if (changed.Contains("color"))
                query.AddValue("color", (object)data.Color ?? DBNull.Value);

            if (changed.Contains("description"))
                query.AddValue("description", (object)data.Description ?? DBNull.Value);

            QueryOptions options;

            CacheScope.Process(out options);

            // Zero affected rows means no tag has this id, so Commit is skipped.
            if (Database.Execute(query.ToString(), options, query.Parameters) == 0)
                return;

            data.Commit();
        }
        #endregion
        #region Remove

        private static readonly string _RemoveCommand =
            "DELETE " + 
            "FROM [@controlDB].[sys].[tag] " +
            "WHERE (@id = [id])";


        /// <summary>
        /// Returns true when at least one row was deleted, and false when no tag with this id
        /// exists.
        /// </summary>
        public static bool Remove(Guid id)
        {
            QueryOptions options;
  
            CacheScope.Process(out options);
             
            // Het opgegeven Guid identificeert een Tag. Op basis van dit Guid worden alle bijbehorende records uit de
            // database verwijderd.
            return Database.Execute(_RemoveCommand, options, new SqlParameter("@id", id)) > 0;
        }

        #endregion

        #endregion
    }
}
