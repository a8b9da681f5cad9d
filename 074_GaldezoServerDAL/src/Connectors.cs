using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
    /// <summary>
    /// Provides the database methods for <see cref="Connector"/> objects.
    /// </summary>
    public static class Connectors
    {
        #region Database constants
        // SQL commands:
        private const string CreateCommand = "INSERT INTO Connector(ID,Parent,Name,Type,Target,Enabled,Method,Direction,PackageType,Prefix,Description,Snapshots,Entitlements,Scoping,Preferences,Settings) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12,@p13,@p14,@p15)";
        private const string ReadByIDCommand = "SELECT ID,Parent,Name,Type,Target,Enabled,Method,Direction,PackageType,Prefix,LastRun,Description,Snapshots,Entitlements,Scoping,Preferences,Settings,CONVERT(BIGINT,ObjectVersion) FROM Connector WITH (HOLDLOCK) WHERE ID=@p0";
        private const string ReadCommand = "SELECT ID,Parent,Name,Type,Target,Enabled,Method,Direction,PackageType,Prefix,LastRun,Description,Snapshots,Entitlements,Scoping,Preferences,Settings,CONVERT(BIGINT,ObjectVersion) FROM Connector WITH (HOLDLOCK) WHERE Parent=@p0";
        private const string MonitorCommand = "SELECT * FROM ( SELECT CONVERT(BIGINT,CHANGE_TRACKING_CURRENT_VERSION()) AS Version ) AS __version LEFT JOIN ( SELECT T.ID,COALESCE(T.SYS_CHANGE_OPERATION,'D') AS __operation,ctx.Parent,ctx.Name,ctx.Type,ctx.Target,ctx.Enabled,ctx.Method,ctx.Direction,ctx.PackageType,ctx.Prefix,ctx.LastRun,ctx.Description,ctx.Snapshots,ctx.Entitlements,ctx.Scoping,ctx.Preferences,ctx.Settings,CONVERT(BIGINT,ctx.ObjectVersion) AS ObjectVersion,T.SYS_CHANGE_VERSION FROM CHANGETABLE(CHANGES Connector,@p0) AS T LEFT JOIN Connector AS ctx ON ctx.ID = T.ID ) AS __result ON (1=1) ORDER BY SYS_CHANGE_VERSION ASC";
        private const string UpdateCommand = "UPDATE Connector SET {0}, ObjectVersion=SYSDATETIME() WHERE ID=@p0";
        private const string DeleteCommand = "DELETE FROM Connector WHERE ID=@p0";
        #endregion
        #region Database synchronizer
        // The version number mark:
        private static long VersionCursor;

        // Synchronizer implementation:
        private static readonly CacheSynchronizer<Dictionary<Guid, Connector>> Synchronizer = new CacheSynchronizer<Dictionary<Guid, Connector>>(Synchronize);

        // List cached instance:
        private static Dictionary<Guid, Connector> List(CacheBehavior behavior)
        {
            return CacheScope.Current?.Get("Connector", ref behavior, () => Synchronizer.Value(ref behavior)) ?? Synchronizer.Value(behavior);
        }
        #endregion
        #region Connector object creation
        // Create an instance of the connector class:
        private static Connector Create(SqlDataReader reader, CacheAccess access)
        {
            return new Connector(reader.GetGuid(0))
            {
                Parent = reader.GetGuid(1),
                Name = reader.GetString(2),
                Type = reader.GetString(3),
                Target = reader.IsDBNull(4) ? (Guid?)null : reader.GetGuid(4),
                Enabled = reader.GetBoolean(5),
                Method = reader.GetByte(6),
                Direction = reader.GetByte(7),
                PackageType = reader.GetByte(8),
                Prefix = !reader.IsDBNull(9) ? reader.GetString(9) : null,
                LastRun = reader.IsDBNull(10) ? (DateTime?)null : reader.GetDateTimeUtc(10),
                Description = !reader.IsDBNull(11) ? reader.GetString(11) : null,
                Snapshots = !reader.IsDBNull(12) ? reader.GetString(12) : null,
                Entitlements = !reader.IsDBNull(13) ? reader.GetString(13) : null,
                Scoping = !reader.IsDBNull(14) ? reader.GetString(14) : null,
                Preferences = !reader.IsDBNull(15) ? reader.GetString(15) : null,
                Settings = !reader.IsDBNull(16) ? reader.GetString(16) : null,
                ObjectVersion = reader.GetTimestamp(17)
            }.InstanceSelf<Connector>(access);
        }

        // Synchonize list cache for connectors:
        private static Dictionary<Guid, Connector> Synchronize(object operand, Dictionary<Guid, Connector> data)
        {
            QueryOptions flags;
            Dictionary<Guid, Connector> list = data;

            CacheScope.Process(out flags);

            using (var reader = Database.Query(MonitorCommand, QueryHint.Default, (flags | QueryOptions.None | QueryOptions.BypassTransaction) & ~QueryOptions.None, new SqlParameter("@p0", data == null ? 0L : VersionCursor)))
            {
                if (!reader.Read()) throw new DalUnexpectedException("The synchronization version could not be read.");

                VersionCursor = reader.GetInt64(0);

                bool incremental = reader.GetBoolean(1) && data != null;

                if (!reader.NextResult())
                {
                    VersionCursor = 0;

                    throw new DalUnexpectedException("The synchronization changes could not be read.");
                }

                int index = 0;

                for (; reader.Read(); ++index)
                {
                    if (index == 0)
                        list = incremental ? new Dictionary<Guid, Connector>(data) : new Dictionary<Guid, Connector>(data != null ? data.Count : 0);

                    Guid guid = reader.GetGuid(0);
                    string code = reader.GetString(1);

                    switch (code[0])
                    {
                        case 'I':
                        case 'U':
                            // Add or refresh cached copy:
                            list[guid] = new Connector(guid)
                            {
                                Parent = reader.GetGuid(2),
                                Name = reader.GetString(3),
                                Type = reader.GetString(4),
                                Target = reader.IsDBNull(5) ? (Guid?)null : reader.GetGuid(5),
                                Enabled = reader.GetBoolean(6),
                                Method = reader.GetByte(7),
                                Direction = reader.GetByte(8),
                                PackageType = reader.GetByte(9),
                                Prefix = !reader.IsDBNull(10) ? reader.GetString(10) : null,
                                LastRun = reader.IsDBNull(11) ? (DateTime?)null : reader.GetDateTimeUtc(11),
                                Description = !reader.IsDBNull(12) ? reader.GetString(12) : null,
                                Snapshots = !reader.IsDBNull(13) ? reader.GetString(13) : null,
                                Entitlements = !reader.IsDBNull(14) ? reader.GetString(14) : null,
                                Scoping = !reader.IsDBNull(15) ? reader.GetString(15) : null,
                                Preferences = !reader.IsDBNull(16) ? reader.GetString(16) : null,
                                Settings = !reader.IsDBNull(17) ? reader.GetString(17) : null,
                                ObjectVersion = reader.GetTimestamp(18)
                            };

                            break;

                        case 'D':
                        default:
                            // Remove cached copy:
                            list.Remove(guid);

                            break;
                    }
                }

                // Create a new empty list if this turned out to be a full synchronization:
                if (index == 0 && !incremental)
                    list = new Dictionary<Guid, Connector>();
            }
            return list;
        }
        #endregion
        #region Search methods
        /// <summary>
        /// Retrieves a connector on the basis of its internal ID.
        /// </summary>
        /// <param name="id">The internal ID of the connector.</param>
        /// <param name="behavior">The desired cache behavior.</param>
        /// <param name="access">The desired access mode, if the retrieved object must be instanced.</param>
        /// <returns>An instance of the desired connector, or <c>null</c> if it could not be found.</returns>
        public static Connector Get(Guid id, CacheBehavior behavior, CacheAccess access)
        {
            // Check to see if we have an open transaction or if we can read from the cache:
            Connector instance;
            QueryOptions flags;
            CacheScope.Process(ref behavior, ref access, out flags);

            if (behavior == CacheBehavior.Bypass)
            {
                // Search for the connector in the database:
                using (var reader = Database.Query(ReadByIDCommand, QueryHint.Default, flags | QueryOptions.None, new SqlParameter("@p0", id)))
                {
                    if (reader.Read())
                    {
                        return Create(reader, access);
                    }
                }
            }
            else if (List(behavior).TryGetValue(id, out instance))
                return instance.Instance<Connector>(access);
            return null;
        }
        /// <summary>
        /// Retrieves a collection over all child connectors directly subordinate to a given parent connector.
        /// </summary>
        /// <param name="parent">The ID of the parent connector.</param>
        /// <param name="behavior">The desired cache behavior.</param>
        /// <param name="access">The desired access mode, if the retrieved object must be instanced.</param>
        /// <returns>The collection with all connectors that match the specified criteria. Note that for convenience and performance reasons, the results of this method are cached and may contain instances that are no longer valid at the time of the call.</returns>
        public static IEnumerable<Connector> List(Guid parent, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions flags;
            CacheScope.Process(ref behavior, ref access, out flags);

            if (behavior == CacheBehavior.Bypass)
            {
                using (var reader = Database.Query(ReadCommand, QueryHint.Default, flags | QueryOptions.None, new SqlParameter("@p0", parent)))
                {
                    while (reader.Read()) yield return Create(reader, access);
                }
            }
            else foreach (var instance in List(behavior).Values) if (parent == instance.Parent) yield return instance.Instance<Connector>(access);
        }
        #endregion
        #region Monitor, add, modify, and remove methods
        /// <summary>
        /// Adds the specified connector to the database.
        /// </summary>
        /// <param name="data">An object holding the data for the connector.</param>
        public static void Add(Connector data)
        {
            QueryOptions flags;
            CacheScope.Process(out flags);

            Database.Execute(CreateCommand, flags,
                new SqlParameter("@p0", data.ID),
                new SqlParameter("@p1", data.Parent),
                new SqlParameter("@p2", data.Name),
                new SqlParameter("@p3", data.Type),
                new SqlParameter("@p4", (object)data.Target ?? DBNull.Value),
                new SqlParameter("@p5", data.Enabled),
                new SqlParameter("@p6", data.Method),
                new SqlParameter("@p7", data.Direction),
                new SqlParameter("@p8", data.PackageType),
                new SqlParameter("@p9", (object)data.Prefix ?? DBNull.Value),
                new SqlParameter("@p10", (object)data.Description ?? DBNull.Value),
                new SqlParameter("@p11", (object)data.Snapshots ?? DBNull.Value),
                new SqlParameter("@p12", (object)data.Entitlements ?? DBNull.Value),
                new SqlParameter("@p13", (object)data.Scoping ?? DBNull.Value),
                new SqlParameter("@p14", (object)data.Preferences ?? DBNull.Value),
                new SqlParameter("@p15", (object)data.Settings ?? DBNull.Value)
                );

            data.ObjectVersion = 0;
            data.Commit();
        }

        /// <summary>
        /// Modifies all changed properties for the specified <see cref="Connector"/> object in the database.
        /// </summary>
        /// <param name="data">The <see cref="Connector"/> to modify.</param>
        public static void Modify(Connector data)
        {
            var changed = data.Changed();
            QueryOptions flags;

            if (changed.Count > 0)
            {
                QueryBuilder qb = new QueryBuilder(UpdateCommand, new SqlParameter("@p0", data.ID));

                if (changed.Contains("Name")) qb.AddValue("Name", data.Name);
                if (changed.Contains("Target")) qb.AddValue("Target", (object)data.Target ?? DBNull.Value);
                if (changed.Contains("Enabled")) qb.AddValue("Enabled", data.Enabled);
                if (changed.Contains("PackageType")) qb.AddValue("PackageType", data.PackageType);
                if (changed.Contains("Prefix")) qb.AddValue("Prefix", (object)data.Prefix ?? DBNull.Value);
                if (changed.Contains("LastRun")) qb.AddValue("LastRun", (object)data.LastRun ?? DBNull.Value);
                if (changed.Contains("Description")) qb.AddValue("Description", (object)data.Description ?? DBNull.Value);
                if (changed.Contains("Snapshots")) qb.AddValue("Snapshots", (object)data.Snapshots ?? DBNull.Value);
                if (changed.Contains("Entitlements")) qb.AddValue("Entitlements", (object)data.Entitlements ?? DBNull.Value);
                if (changed.Contains("Scoping")) qb.AddValue("Scoping", (object)data.Scoping ?? DBNull.Value);
                if (changed.Contains("Preferences")) qb.AddValue("Preferences", data.Preferences);
                if (changed.Contains("Settings")) qb.AddValue("Settings", (object)data.Settings ?? DBNull.Value);

                CacheScope.Process(out flags);

                if (Database.Execute(qb.ToString(), flags, qb.Parameters) > 0)
                    data.Commit();

                return;
            }
        }

        /// <summary>
        /// Removes the connector identified by its ID.
        /// </summary>
        /// <param name="id">The internal ID of the connector.</param>
        /// <returns><c>true</c> if the connector was completely deleted; <c>false</c> if the connector could not be found.</returns>
        public static bool Remove(Guid id)
        {
            QueryOptions flags;
            CacheScope.Process(out flags);

            return Database.Execute(DeleteCommand, flags, new SqlParameter("@p0", id)) > 0;
        }
        #endregion
    }
}
