/*
 * Provides static data access for outgoing mail server rows in the MailServer table: insert, fetch
 * by ID, list by parent, partial update and delete. Writes always go straight to the database.
 * Reads either query the table directly when the resolved behavior is Bypass, or use an in-memory
 * dictionary of every row keyed by ID. That dictionary is kept by a CacheSynchronizer that calls
 * Synchronize, and it can be held per scope through CacheScope.Current. Synchronize uses the
 * shared synchTag as a version watermark so that later runs fetch only rows whose Version moved
 * past it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
    /// <summary>
    /// Outgoing mail server.
    /// </summary>
    public static class MailServers
    {
        private static long synchTag = 0;
        /// <summary>
        /// Builds and refreshes the shared ID-to-server dictionary by calling Synchronize with the
        /// previous dictionary, or null on the first run.
        /// </summary>
        private static readonly CacheSynchronizer<Dictionary<Guid, MailServer>> synchTask = new CacheSynchronizer<Dictionary<Guid, MailServer>>(Synchronize);

        private static readonly string addQuery = "INSERT INTO [dbo].[MailServer] ([ID],[Parent],[Name],[Enabled],[Priority],[Server],[Port],[Secure],[Username],[Password],[From],[Description]) VALUES (@ID,@Parent,@Name,@Enabled,@Priority,@Server,@Port,@Secure,@Username,@Password,@From,@Description);";
        private static readonly string getQuery = "SELECT [ID],[Parent],[Name],[Enabled],[Priority],[Server],[Port],[Secure],[Username],[Password],[From],[Description],[Version] FROM [dbo].[MailServer] WHERE ([ID]=@ID);";
        private static readonly string listQuery = "SELECT [ID],[Parent],[Name],[Enabled],[Priority],[Server],[Port],[Secure],[Username],[Password],[From],[Description],[Version] FROM [dbo].[MailServer] WHERE ([Parent]=@Parent);";
        private static readonly string synchQuery = "SELECT getdate(),@State WHERE @Version<getdate() AND (@State=0 OR @State=1);SELECT [ID],'I',[Parent],[Name],[Enabled],[Priority],[Server],[Port],[Secure],[Username],[Password],[From],[Description],[Version] FROM [dbo].[MailServer] WHERE (([Version]>@Version) AND ((getdate()>=[Version]) AND ([Version]>@Version))) OR ((@State=0) AND (@Version=0)) OR ((@State=1) AND (@Version=0));";
        /// <summary>
        /// {0} receives the SET list built in Modify; Version is stamped with getdate() on every
        /// update so the next Synchronize picks the row up.
        /// </summary>
        private static readonly string modifyQuery = "UPDATE [dbo].[MailServer] SET {0}, [Version]=getdate() WHERE ([ID]=@ID);";
        private static readonly string deleteQuery = "DELETE FROM [dbo].[MailServer] WHERE ([ID]=@ID);";

        private static Dictionary<Guid, MailServer> PrepareCacheScope(CacheBehavior behavior)
        {
            // With an active scope, the dictionary is stored under the "MailServers" key and
            // created through the synchronizer only when the scope has none. The scope may also
            // rewrite behavior.
            Dictionary<Guid, MailServer> result = CacheScope.Current?.Get<Dictionary<Guid, MailServer>>("MailServers", ref behavior, () => synchTask.Value(ref behavior));
            // Falls back to the shared synchronizer when no scope exists or the scope returned
            // null.
            if (result == null) result = synchTask.Value(behavior);
            return result;
        }

        /// <summary>
        /// Adds new record for this type to database.
        /// </summary>
        /// <param name="data">Outgoing mail server.</param>
        public static void Add(MailServer data)
        {
            while (true)
            {
                string query = addQuery;
                QueryOptions options;
                CacheScope.Process(out options);

                // Username, Password and Description go in as DBNull when null. Port is widened
                // from ushort to int for the parameter, and CreateFrom reads it back with
                // GetInt32.
                Database.Execute(query, options,
                    new global::System.Data.SqlClient.SqlParameter("@ID", data.ID),
                    new global::System.Data.SqlClient.SqlParameter("@Parent", data.Parent),
                    new global::System.Data.SqlClient.SqlParameter("@Name", data.Name),
                    new global::System.Data.SqlClient.SqlParameter("@Enabled", data.Enabled),
                    new global::System.Data.SqlClient.SqlParameter("@Priority", data.Priority),
                    new global::System.Data.SqlClient.SqlParameter("@Server", data.Server),
                    new global::System.Data.SqlClient.SqlParameter("@Port", (int)data.Port),
                    new global::System.Data.SqlClient.SqlParameter("@Secure", data.Secure),
                    new global::System.Data.SqlClient.SqlParameter("@Username", data.Username ?? (object)DBNull.Value),
                    new global::System.Data.SqlClient.SqlParameter("@Password", data.Password ?? (object)DBNull.Value),
                    new global::System.Data.SqlClient.SqlParameter("@From", data.From),
                    new global::System.Data.SqlClient.SqlParameter("@Description", data.Description ?? (object)DBNull.Value));

                // The insert does not read back the database Version, so the object's version is
                // set to 0.
                data.ObjectVersion = 0;
                break;
            }

            // Reached only if Execute returns normally, so a failed insert leaves the object
            // uncommitted.
            data.Commit();
        }

        /// <summary>
        /// Gets a record for this type from database.
        /// </summary>
        /// <param name="id">Value of the Id property.</param>
        /// <param name="behavior">Cache behavior for the operation.</param>
        /// <param name="access">Data object access in operated scope.</param>
        /// <returns>Outgoing mail server.</returns>
        public static MailServer Get(Guid id, CacheBehavior behavior, CacheAccess access)
        {
            while (true)
            {
                QueryOptions options;
                // Process may replace both the requested behavior and access before the branch
                // below is chosen.
                CacheScope.Process(ref behavior, ref access, out options);

                if (behavior == CacheBehavior.Bypass)
                {
                    string query = getQuery;
                    using (SqlDataReader r = Database.Query(query, QueryHint.Default, options | QueryOptions.None, new global::System.Data.SqlClient.SqlParameter("@ID", id)))
                    {
                        // Returns null when no row matches, the same as a miss in the cached
                        // dictionary.
                        if (r.Read()) return CreateFrom(r, access);
                    }
                }
                else
                {
                    MailServer result;
                    // The cached entry is not returned directly; Instance is called with the
                    // caller's access.
                    if (PrepareCacheScope(behavior).TryGetValue(id, out result)) return result.Instance<MailServer>(access);
                }
                break;
            }
            return null;
        }

        /// <summary>
        /// Lists all records of this type from database.
        /// </summary>
        /// <param name="parent">Value of the Parent property to match.</param>
        /// <param name="behavior">Cache behavior for the operation.</param>
        /// <param name="access">Data object access in operated scope.</param>
        /// <returns>Enumeration of outgoing mail servers.</returns>
        public static IEnumerable<MailServer> List(Guid parent, CacheBehavior behavior, CacheAccess access)
        {
            // Because this is an iterator, Process and the query run on the first MoveNext, not
            // when List is called. The reader is disposed when enumeration ends or the enumerator
            // is disposed.
            while (true)
            {
                QueryOptions options;
                CacheScope.Process(ref behavior, ref access, out options);

                if (behavior == CacheBehavior.Bypass)
                {
                    string query = listQuery;
                    using (SqlDataReader r = Database.Query(query, QueryHint.Default, options | QueryOptions.None, new global::System.Data.SqlClient.SqlParameter("@Parent", parent)))
                    {
                        while (r.Read()) yield return CreateFrom(r, access);
                    }
                    yield break;
                }
                else
                {
                    // The cache holds every server, so the parent filter is applied here, and the
                    // result order is the dictionary's order rather than the database's.
                    foreach (MailServer result in PrepareCacheScope(behavior).Values)
                    {
                        if (!parent.Equals(result.Parent)) continue;
                        yield return result.Instance<MailServer>(access);
                    }
                    yield break;
                }
            }
        }

        private static MailServer CreateFrom(SqlDataReader r, CacheAccess access)
        {
            // Column ordinals follow the SELECT order of getQuery and listQuery, with Version at
            // index 12.
            MailServer result = new MailServer(r.GetGuid(0)) { Parent = r.GetGuid(1), Name = r.GetString(2), Enabled = r.GetBoolean(3), Priority = r.GetInt32(4), Server = r.GetString(5), Port = (ushort)r.GetInt32(6), Secure = r.GetBoolean(7) };
            result.Username = (!r.IsDBNull(8) ? r.GetString(8) : null);
            result.Password = (!r.IsDBNull(9) ? r.GetString(9) : null);
            result.From = r.GetString(10);
            result.Description = (!r.IsDBNull(11) ? r.GetString(11) : null);
            result.ObjectVersion = r.GetTimestamp(12);
            return result.InstanceSelf<MailServer>(access);
        }

        private static Dictionary<Guid, MailServer> Synchronize(object state, Dictionary<Guid, MailServer> current)
        {
            while (true)
            {
                QueryOptions options;
                CacheScope.Process(out options);

                string query = synchQuery;
                // @Version is 0 on the first run, when current is null, which asks for a full
                // load.
                SqlDataReader r = Database.Query(query, QueryHint.Default, (options | QueryOptions.None | QueryOptions.None) & ~QueryOptions.None, new global::System.Data.SqlClient.SqlParameter("@Version", (current != null) ? synchTag : 0L));
                try
                {
                    // The marker row is missing when @Version is not older than the server clock,
                    // and in that case the run throws instead of returning current.
                    if (!r.Read()) throw new DalUnexpectedException("Missing state marker.");
                    synchTag = r.GetInt64(0);
                    // alterOnly means the rows are applied as changes to a copy of the existing
                    // dictionary; otherwise they replace it entirely.
                    bool alterOnly = (r.GetBoolean(1) && (current != null));
                    if (!r.NextResult())
                    {
                        // Resetting the watermark makes the next run send @Version 0 and reload
                        // everything.
                        synchTag = 0;
                        throw new DalUnexpectedException("Missing result set.");
                    }

                    int count = 0;
                    while (r.Read())
                    {
                        // The dictionary is created only when the first row arrives. If no rows
                        // come in alterOnly mode, current is returned unchanged.
                        if (count++ == 0)
                        {
                            // In alterOnly mode the previous dictionary is copied, not mutated, so
                            // holders of the old instance keep a stable view. A full load starts
                            // empty, with capacity set to the old count.
                            current = (alterOnly) ? new Dictionary<Guid, MailServer>(current) : new Dictionary<Guid, MailServer>((current != null) ? current.Count : 0);
                        }

                        Guid id = r.GetGuid(0);
                        // Ordinals here are shifted by one from CreateFrom because column 1
                        // carries the change tag, which this query always sets to 'I'.
                        switch (r.GetString(1)[0])
                        {
                            case 'D': // Deleted
                                current.Remove(id);
                                break;
                            case 'I': // Inserted
                                // Overwrites any existing entry with the same ID, so a repeated
                                // row leaves the last one read.
                                current[id] = new MailServer(id) { Parent = r.GetGuid(2), Name = r.GetString(3), Enabled = r.GetBoolean(4), Priority = r.GetInt32(5), Server = r.GetString(6), Port = (ushort)r.GetInt32(7), Secure = r.GetBoolean(8) };
                                current[id].Username = (!r.IsDBNull(9)) ? r.GetString(9) : null;
                                current[id].Password = (!r.IsDBNull(10)) ? r.GetString(10) : null;
                                current[id].From = r.GetString(11);
                                current[id].Description = (!r.IsDBNull(12)) ? r.GetString(12) : null;
                                current[id].ObjectVersion = r.GetTimestamp(13);
                                break;
                            case 'U': // Updated
                                current[id] = new MailServer(id) { Parent = r.GetGuid(2), Name = r.GetString(3), Enabled = r.GetBoolean(4), Priority = r.GetInt32(5), Server = r.GetString(6), Port = (ushort)r.GetInt32(7), Secure = r.GetBoolean(8) };
                                current[id].Username = (!r.IsDBNull(9)) ? r.GetString(9) : null;
                                current[id].Password = (!r.IsDBNull(10)) ? r.GetString(10) : null;
                                current[id].From = r.GetString(11);
                                current[id].Description = (!r.IsDBNull(12)) ? r.GetString(12) : null;
                                current[id].ObjectVersion = r.GetTimestamp(13);
                                break;
                            // An unknown tag drops the entry, the same as 'D'.
                            default:
                                current.Remove(id);
                                break;
                        }
                    }

                    // A full load that returned no rows yields an empty dictionary instead of
                    // keeping stale entries.
                    if ((count == 0) && !alterOnly)
                    {
                        current = new Dictionary<Guid, MailServer>();
                    }
                }
                finally { r.Dispose(); }
                break;
            }
            return current;
        }

        /// <summary>
        /// Modifies existing record for this type in database.
        /// </summary>
        /// <param name="data">Outgoing mail server.</param>
        public static void Modify(MailServer data)
        {
            while (true)
            {
                // Changed lists the property names modified since the last Commit. With none,
                // nothing is sent and Commit is skipped.
                ICollection<string> changed = data.Changed();
                if (changed.Count == 0) return;

                QueryBuilder builder = new QueryBuilder(modifyQuery, new global::System.Data.SqlClient.SqlParameter("@ID", data.ID));
                // Parent is never added, so Modify cannot move a server to another parent.
                if (changed.Contains("Name")) builder.AddValue("Name", data.Name);
                if (changed.Contains("Enabled")) builder.AddValue("Enabled", data.Enabled);
                if (changed.Contains("Priority")) builder.AddValue("Priority", data.Priority);
                if (changed.Contains("Server")) builder.AddValue("Server", data.Server);
                if (changed.Contains("Port")) builder.AddValue("Port", (int)data.Port);
                if (changed.Contains("Secure")) builder.AddValue("Secure", data.Secure);
                if (changed.Contains("Username")) builder.AddValue("Username", data.Username ?? (object)DBNull.Value);
                if (changed.Contains("Password")) builder.AddValue("Password", data.Password ?? (object)DBNull.Value);
                if (changed.Contains("From")) builder.AddValue("From", data.From);
                if (changed.Contains("Description")) builder.AddValue("Description", data.Description ?? (object)DBNull.Value);

                QueryOptions options;
                CacheScope.Process(out options);

                // Zero affected rows, for example an ID that no longer exists, returns without
                // committing, so the changes stay pending on the object.
                if (Database.Execute(builder.ToString(), options, builder.Parameters) == 0) return;
                break;
            }

            data.Commit();
        }

        /// <summary>
        /// Removes existing record for this type from database.
        /// </summary>
        /// <param name="id">Value of the Id property to match.</param>
        public static bool Remove(Guid id)
        {
            QueryOptions options;
            CacheScope.Process(out options);

            // Returns true when at least one row was deleted. The cached dictionary drops the
            // entry only after a full reload by Synchronize, because the change query returns only
            // existing rows tagged 'I'.
            return Database.Execute(deleteQuery, options,
                new global::System.Data.SqlClient.SqlParameter("@ID", id)) > 0;
        }
    }
}
