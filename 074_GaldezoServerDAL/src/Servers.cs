/*
 * Reads and writes rows of the SQL Server table Server, either directly through Database or
 * through an in-memory dictionary keyed by ID. A CacheSynchronizer holds that dictionary and
 * refreshes it through _Process, which reads change-tracking rows since the version kept in
 * _version and applies them to a copy, or rebuilds the dictionary when there is no usable version.
 * Before each read, CacheScope.Process may adjust behavior, access and options; Bypass queries the
 * table, while other behaviors read the dictionary and return Instance<Server>(access). Writes go
 * straight to the table and commit only the passed object, so the dictionary sees them on a later
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
#pragma warning disable 1574
    /// <summary>
    /// Die Data-Access-Layer-Klasse für die Tabelle <c>Server</c>.
    /// </summary>
    public static class Servers
    {
        private static long _version;
        /// <summary>
        /// Shared dictionary of all cached rows, produced and replaced by _Process.
        /// </summary>
        private static readonly CacheSynchronizer<Dictionary<Guid, Server>> _cache = new CacheSynchronizer<Dictionary<Guid, Server>>(_Process);

        private static readonly string _SqlInsert = @"INSERT INTO [Server] ([ID],[Parent],[Name],[Type],[FQDN],[IP],[Version],[URL],[Maintenance],[Description],[RPC],[Secret]) VALUES (@ID,@Parent,@Name,@Type,@FQDN,@IP,@Version,@URL,@Maintenance,@Description,@RPC,@Secret);";
        private static readonly string _SqlSelect = @"SELECT * FROM [Server] WHERE [ID]=@ID;";
        private static readonly string _SqlSelectNameOnParent = @"SELECT * FROM [Server] WHERE [Parent]=@Parent AND [Name]=@Name;";
        private static readonly string _SqlSelectOnParent = @"SELECT * FROM [Server] WHERE [Parent] IN (SELECT [Value] FROM @Parent);";
        private static readonly string _SqlSelectCache = @"SELECT CHANGE_TRACKING_CURRENT_VERSION(), CAST(CASE WHEN CHANGE_TRACKING_MIN_VALID_VERSION(OBJECT_ID(N'[Server]')) <= @Version THEN 1 ELSE 0 END AS bit);SELECT [CT].[ID],[CT].[SYS_CHANGE_OPERATION],[O].[Parent],[O].[Name],[O].[Type],[O].[FQDN],[O].[IP],[O].[Version],[O].[URL],[O].[Maintenance],[O].[Description],[O].[RPC],[O].[Secret],[O].[Timestamp] FROM CHANGETABLE(CHANGES [Server],@Version) AS [CT] LEFT JOIN [Server] AS [O] on CT.[ID]=[O].[ID];";
        /// <summary>
        /// {0} is filled with the SET list that Modify builds from changed columns.
        /// </summary>
        private static readonly string _SqlUpdate = @"UPDATE [Server] SET {0} WHERE [ID]=@ID;";
        private static readonly string _SqlDelete = @"DELETE FROM [Server] WHERE [ID]=@ID;";

        private static Dictionary<Guid, Server> _Cache(CacheBehavior behavior)
        {
            // Inside a CacheScope the dictionary is fetched once per scope under the key "Server";
            // without a scope, the synchronizer is asked directly.
            return CacheScope.Current?.Get("Server", ref behavior, () => _cache.Value(ref behavior)) ?? _cache.Value(behavior);
        }

        /// <summary>
        /// Fügt ein neues Objekt zur Datenbank hinzu.
        /// </summary>
        /// <param name="data">Das hinzuzufügende Objekt.</param>
        public static void Add(Server data)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            Database.Execute(_SqlInsert, options, new SqlParameter("@ID", data.ID), new SqlParameter("@Parent", data.Parent), new SqlParameter("@Name", data.Name), new SqlParameter("@Type", data.Type), new SqlParameter("@FQDN", data.FQDN), new SqlParameter("@IP", data.IP), new SqlParameter("@Version", data.Version),
                new SqlParameter("@URL", (object)data.URL ?? DBNull.Value), new SqlParameter("@Maintenance", data.Maintenance), new SqlParameter("@Description", (object)data.Description ?? DBNull.Value), new SqlParameter("@RPC", (object)data.RPC ?? DBNull.Value), new SqlParameter("@Secret", (object)data.Secret ?? SqlBinary.Null));
            // A new row starts with ObjectVersion 0, and Commit marks the current values as saved;
            // the cached dictionary is not touched here.
            data.ObjectVersion = 0ul;
            data.Commit();
        }

        /// <summary>
        /// Liest die Daten zu einer Zeile der Tabelle.
        /// </summary>
        /// <param name="id">Der Wert für die Spalte <c>ID</c>.</param>
        /// <param name="behavior">Das Caching-Verhalten</param>
        /// <param name="access">Der Zugriffsmodus auf das Objekt.</param>
        /// <returns>Das Objekt, welches die Daten enthält, oder <c>null</c>, falls die Zeile nicht gefunden wurde.</returns>
        public static Server Get(Guid id, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;
            // Process may change behavior and access, so the Bypass test below sees the scope's
            // decision.
            CacheScope.Process(ref behavior, ref access, out options);
            if (behavior == CacheBehavior.Bypass)
            {
                using (var dr = Database.Query(_SqlSelect, QueryHint.SingleRow, options | QueryOptions.None, new SqlParameter("@ID", id)))
                {
                    return dr.Read() ? SqlReadRow(dr, access) : null;
                }
            }
            Server data;
            // A missing ID yields null; a hit returns Instance<Server>(access), not the cached
            // object itself.
            return _Cache(behavior).TryGetValue(id, out data) ? data.Instance<Server>(access) : null;
        }

        /// <summary>
        /// Liest die Daten zu einer Zeile der Tabelle.
        /// </summary>
        /// <param name="parent">Der Wert für die Spalte <c>Parent</c>.</param>
        /// <param name="name">Der Wert für die Spalte <c>Name</c>.</param>
        /// <param name="behavior">Das Caching-Verhalten</param>
        /// <param name="access">Der Zugriffsmodus auf das Objekt.</param>
        /// <returns>Das Objekt, welches die Daten enthält, oder <c>null</c>, falls die Zeile nicht gefunden wurde.</returns>
        public static Server Get(Guid parent, string name, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;
            CacheScope.Process(ref behavior, ref access, out options);
            if (behavior == CacheBehavior.Bypass)
            {
                using (var dr = Database.Query(_SqlSelectNameOnParent, QueryHint.SingleRow, options | QueryOptions.None, new SqlParameter("@Parent", parent), new SqlParameter("@Name", name)))
                {
                    return dr.Read() ? SqlReadRow(dr, access) : null;
                }
            }
            // Reads _cache directly rather than through _Cache, so any current CacheScope is not
            // consulted. Every cached server is scanned, the name match ignores case, and the
            // first match wins.
            foreach (var entry in _cache.Value(behavior))
                if (parent.Equals(entry.Value.Parent) && name.Equals(entry.Value.Name, StringComparison.OrdinalIgnoreCase)) return entry.Value.Instance<Server>(access);
            return null;
        }

        /// <summary>
        /// Liest alle Datensätze der Tabelle.
        /// </summary>
        /// <param name="parents">Die Vaterknoten.</param>
        /// <param name="behavior">Das Caching-Verhalten</param>
        /// <param name="access">Der Zugriffsmodus auf die Objekte.</param>
        /// <returns>Alle Datensätze.</returns>
        public static IEnumerable<Server> List(ICollection<Guid> parents, CacheBehavior behavior, CacheAccess access)
        {
            // Because List is an iterator, nothing below runs until enumeration starts, and in the
            // Bypass case the reader stays open until enumeration ends or is disposed.
            var options = QueryOptions.None;
            CacheScope.Process(ref behavior, ref access, out options);
            if (behavior == CacheBehavior.Bypass)
            {
                using (var dr = Database.Query(_SqlSelectOnParent, QueryHint.Default, options | QueryOptions.None, TableTypeParameters.List("@Parent", parents)))
                {
                    while (dr.Read()) yield return SqlReadRow(dr, access);
                }
            }
            else
            {
                // Each cached server is tested against parents, so the cost grows with the cache
                // size times the cost of parents.Contains.
                foreach (var server in _Cache(behavior).Values)
                    if (parents.Contains(server.Parent)) yield return server.Instance<Server>(access);
            }
        }

        private static Server SqlReadRow(SqlDataReader dr, CacheAccess access)
        {
            // Ordinals follow the column order of SELECT * on Server: ID, Parent, Name, Type,
            // FQDN, IP, Version, URL, Maintenance, Description, RPC, Secret, Timestamp. A change
            // in the table's column order shifts every index here.
            var server =
            new Server(dr.GetGuid(0)) {
                Parent = dr.GetGuid(1),
                Name = dr.GetString(2),
                Type = dr.GetByte(3),
                FQDN = dr.GetString(4),
                IP = dr.GetString(5),
                Version = dr.GetString(6),
                URL = !dr.IsDBNull(7) ? dr.GetString(7) : null,
                Maintenance = dr.GetBoolean(8),
                Description = !dr.IsDBNull(9) ? dr.GetString(9) : null,
                RPC = !dr.IsDBNull(10) ? dr.GetString(10) : null,
                Secret = !dr.IsDBNull(11) ? dr.GetBytes(11) : null,
                ObjectVersion = dr.GetTimestamp(12),
            };
            // The row is handed out under the requested access mode.
            return server.InstanceSelf<Server>(access);
        }

        private static Dictionary<Guid, Server> _Process(object _, Dictionary<Guid, Server> cache)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            using (var dr = Database.Query(_SqlSelectCache, QueryHint.Default, (options | QueryOptions.None | QueryOptions.None) & ~QueryOptions.None, new SqlParameter("@Version", cache != null ? _version : 0)))
            {
                // The first result set must contain a version row; an empty one is treated as an
                // unexpected server reply.
                if (!dr.Read()) throw new DalUnexpectedException(Resources.ExceptionUnexpectedReturnValue);
                _version = dr.GetInt64(0);
                // Applying only the changes is valid only when tracking still reaches back to
                // @Version and an earlier dictionary exists. For example, a first call sends 0
                // with cache null, so incremental is false and the dictionary is built from
                // scratch.
                var incremental = dr.GetBoolean(1) && cache != null;
                // Resetting _version forces the next refresh to start again from version 0.
                if (!dr.NextResult()) { _version = 0L; throw new DalUnexpectedException(Resources.ExceptionUnexpectedReturnValue); }
                var count = 0;
                while (dr.Read())
                {
                    // The dictionary is copied or recreated only once a change row arrives, so the
                    // earlier dictionary object is never modified. In a rebuild, the old count
                    // serves only as the initial capacity.
                    if (count++ == 0) cache = incremental ? new Dictionary<Guid, Server>(cache) : new Dictionary<Guid, Server>(cache?.Count ?? 0);
                    var id = dr.GetGuid(0);
                    switch (dr.GetString(1)[0])
                    {
                        case 'I':
                        case 'U':
                            cache[id] = new Server(id) {
                                Parent = dr.GetGuid(2),
                                Name = dr.GetString(3),
                                Type = dr.GetByte(4),
                                FQDN = dr.GetString(5),
                                IP = dr.GetString(6),
                                Version = dr.GetString(7),
                                URL = !dr.IsDBNull(8) ? dr.GetString(8) : null,
                                Maintenance = dr.GetBoolean(9),
                                Description = !dr.IsDBNull(10) ? dr.GetString(10) : null,
                                RPC = !dr.IsDBNull(11) ? dr.GetString(11) : null,
                                Secret = !dr.IsDBNull(12) ? dr.GetBytes(12) : null,
                                ObjectVersion = dr.GetTimestamp(13),
                            };
                            break;
                        default: cache.Remove(id); break;
                    }
                }
                // A rebuild with no rows yields an empty dictionary. An incremental run with no
                // rows returns the earlier instance unchanged.
                if (count == 0 && !incremental) cache = new Dictionary<Guid, Server>();
            }
            return cache;
        }

        /// <summary>
        /// Ändert ein bestehendes Objekt.
        /// </summary>
        /// <param name="data">Die geänderten Daten.</param>
        public static void Modify(Server data)
        {
            // Changed() yields the names of properties modified since the last Commit. With
            // nothing changed, no SQL is sent.
            var changed = data.Changed();
            if (changed.Count == 0) return;
            var builder = new QueryBuilder(_SqlUpdate,
                new SqlParameter("@ID", data.ID));
            // Only these columns can be updated; changes to Parent or Type are not written.
            if (changed.Contains("Name")) builder.AddValue("Name", data.Name);
            if (changed.Contains("FQDN")) builder.AddValue("FQDN", data.FQDN);
            if (changed.Contains("IP")) builder.AddValue("IP", data.IP);
            if (changed.Contains("Version")) builder.AddValue("Version", data.Version);
            if (changed.Contains("URL")) builder.AddValue("URL", (object)data.URL ?? DBNull.Value);
            if (changed.Contains("Maintenance")) builder.AddValue("Maintenance", data.Maintenance);
            if (changed.Contains("Description")) builder.AddValue("Description", (object)data.Description ?? DBNull.Value);
            if (changed.Contains("RPC")) builder.AddValue("RPC", (object)data.RPC ?? DBNull.Value);
            if (changed.Contains("Secret")) builder.AddValue("Secret", (object)data.Secret ?? SqlBinary.Null);
            QueryOptions options;
            CacheScope.Process(out options);
            // If no row matched the ID, Commit is skipped and the object keeps its pending
            // changes.
            if (Database.Execute(builder.ToString(), options, builder.Parameters) == 0) return;
            data.Commit();
        }

        /// <summary>
        /// Entfernt eine bestehende Zeile aus der Datenbank.
        /// </summary>
        /// <param name="id">Der Wert für die Spalte <c>ID</c>.</param>
        /// <returns>Ein Wert der angibt, ob die Zeile entfernt wurde.</returns>
        public static bool Remove(Guid id)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            // The result is true only when the DELETE affected at least one row; an unknown ID
            // yields false.
            return Database.Execute(_SqlDelete, options, new SqlParameter("@ID", id)) > 0;
        }
    }
#pragma warning restore 1574
}
