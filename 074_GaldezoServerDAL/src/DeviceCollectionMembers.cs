/*
 * Reads and writes membership rows through stored database commands and keeps an in-memory map of
 * those rows, which the synchronizer refreshes by calling Synchronize. Add and Remove execute
 * their commands directly. List and Resolve query the database when the processed cache behavior
 * is Bypass; otherwise they answer from the map, taken from the current cache scope or, without
 * one, straight from the synchronizer. Synchronize sends the change marker held in topchange, then
 * applies the returned rows either as changes to a copy of the previous map or as a full rebuild.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Server.Resources;

namespace Galdezo.Server.DAL
{
    /// <summary>
    ///     Serviceklasse für Zugriff auf Geräte-Auflistungsinhalte
    /// </summary>
    public static class DeviceCollectionMembers {
        /// <summary>
        /// Holds the membership map and calls Synchronize to build or refresh it; Synchronize
        /// treats a null previous map as a first load.
        /// </summary>
        private static readonly CacheSynchronizer<Dictionary<Guid, HashSet<Guid>>> synchronizer;

        private static readonly string COMMAND_ADD;
        private static readonly string COMMAND_LIST;
        private static readonly string COMMAND_RESOLVE;
        private static readonly string COMMAND_SYNCHRONIZE;
        private static readonly string COMMAND_REMOVE;

        /// <summary>
        /// Change marker returned by the last synchronization and sent with the next one; it is
        /// shared by all callers and reset to 0 when a reply lacks its second result set.
        /// </summary>
        private static long topchange;

        /// <summary>
        /// Runs once before first use, so the command texts are resolved a single time and the
        /// synchronizer exists before any List or Resolve call needs it.
        /// </summary>
        static DeviceCollectionMembers() {
            synchronizer = new CacheSynchronizer<Dictionary<Guid, HashSet<Guid>>>(Synchronize);

            COMMAND_ADD = Assembly.Command(Commands.COMPLIANCE_DEVICECOLLECTIONMEMBERS_ADD);
            COMMAND_LIST = Assembly.Command(Commands.COMPLIANCE_DEVICECOLLECTIONMEMBERS_LIST);
            COMMAND_RESOLVE = Assembly.Command(Commands.COMPLIANCE_DEVICECOLLECTIONMEMBERS_RESOLVE);
            COMMAND_SYNCHRONIZE = Assembly.Command(Commands.COMPLIANCE_DEVICECOLLECTIONMEMBERS_SYNCHRONIZE);
            COMMAND_REMOVE = Assembly.Command(Commands.COMPLIANCE_DEVICECOLLECTIONMEMBERS_REMOVE);
        }

        private static Dictionary<Guid, HashSet<Guid>> List(CacheBehavior behavior) {
            var val = CacheScope.Current?.Get(
                          Cache.Assembly.Keys.Compliance.DEVICE_COLLECTION_MEMBERS_LIST,
                          ref behavior,
                          () => synchronizer.Value(ref behavior));
            // Falls back to the synchronizer when there is no current cache scope or the scope
            // returns no value.
            if (val == null)
                val = synchronizer.Value(behavior);

            return val;
        }

        /// <summary>
        ///     Fügt einen Datensatz der Entität DeviceCollectionMember hinzu
        /// </summary>
        /// <param name="data">Hinzuzufügendes Datenobjekt</param>
        /// <exception cref="DalUnexpectedException">Die Datenbank hat nicht wie erwartet reagiert</exception>
        public static void Add(DeviceCollectionMember data) {
            QueryOptions options;
            CacheScope.Process(out options);
            // Zero affected rows is treated as a failure; any positive count counts as success.
            if (Database.Execute(
                COMMAND_ADD,
                options,
                new SqlParameter(Resources.DatabaseLegacy.Parameter_COMMON_DEVICECOLLECTIONMEMBERS_PARENT, data.Parent),
                new SqlParameter(Resources.DatabaseLegacy.Parameter_COMMON_DEVICECOLLECTIONMEMBERS_DEVICE, data.Device)
                ) == 0)
                throw new DalUnexpectedException();
        }

        /// <summary>
        ///     Listet eine Menge an DeviceCollectionMember-Datensätzen
        /// </summary>
        /// <returns>Liste von Devices</returns>
        /// <exception cref="DalUnexpectedException">Die Datenbank hat nicht wie erwartet reagiert</exception>
        public static IEnumerable<Guid> List(Guid parent, CacheBehavior behavior) {
            // Because this is an iterator, options are processed and the query runs only when
            // enumeration begins, and the reader stays open until enumeration ends or the
            // enumerator is disposed.
            QueryOptions options;
            // Process may change behavior; only Bypass reads the database, and every other value
            // reads the cached map.
            CacheScope.Process(ref behavior, out options);
            if (behavior == CacheBehavior.Bypass)
                using (var reader = Database.Query(
                    COMMAND_LIST,
                    QueryHint.Default,
                    options | QueryOptions.ReadOnly,
                    new SqlParameter(Resources.DatabaseLegacy.Parameter_COMMON_DEVICECOLLECTIONMEMBERS_PARENT, parent)))
                    while (reader.Read())
                        yield return reader.GetGuid(0);
            else {
                // Yields every key whose set in the map contains parent.
                foreach (var kv in List(behavior))
                    if (kv.Value.Contains(parent))
                        yield return kv.Key;
            }
        }

        /// <summary>
        /// Copies each set as well as the dictionary, so changes applied during synchronization
        /// never alter the source map or its sets.
        /// </summary>
        private static Dictionary<Guid, HashSet<Guid>> Copy(Dictionary<Guid, HashSet<Guid>> source)
        {
            var copy = new Dictionary<Guid, HashSet<Guid>>(source.Count);
            foreach (var kv in source)
                copy[kv.Key] = new HashSet<Guid>(kv.Value);
            return copy;
        }

        private static Dictionary<Guid, HashSet<Guid>> Synchronize(object target, Dictionary<Guid, HashSet<Guid>> current)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            // Without a previous map, 0 is sent instead of topchange.
            using (var reader = Database.Query(COMMAND_SYNCHRONIZE, QueryHint.Default, (options | QueryOptions.ReadOnly | QueryOptions.None) & ~QueryOptions.None, 
                new SqlParameter(Resources.DatabaseLegacy.Parameter_COMMON_DEVICECOLLECTIONMEMBERS_WORKERVAR, current == null ? 0 : topchange)))
            {
                if (!reader.Read())
                    throw new DalUnexpectedException("The database query didnt return the expected result.");
                // The first result set holds the new marker and a flag; changes are applied
                // incrementally only when that flag is set and a previous map exists.
                topchange = reader.GetInt64(0); var incremental = reader.GetBoolean(1) && current != null;
                
                if (!reader.NextResult())
                {
                    // Resetting the marker means the next call sends 0, whatever map it receives.
                    topchange = 0;
                    throw new DalUnexpectedException("The database query didnt return the expected result.");
                }

                int rowcount = 0;
                while (reader.Read())
                {
                    // The target map is created on the first row only: an incremental reply works
                    // on a copy of the previous map, otherwise a new map sized to the previous
                    // count is filled from scratch. With no rows and an incremental reply, the
                    // previous map is returned unchanged.
                    if (rowcount++ == 0)
                        current = (incremental) ? Copy(current) : new Dictionary<Guid, HashSet<Guid>>(current == null ? 0 : current.Count);

                    var device = reader.GetGuid(0);
                    var collection = reader.GetGuid(1);
                    // The first character of the third column picks the action. 'I' and 'U' add
                    // the first-column Guid to the set under the second-column Guid, creating that
                    // set when needed. Any other character removes the Guid and drops a set that
                    // becomes empty. For example, with {A} stored under C, a row (A, C, 'D')
                    // empties the set, so C is removed.
                    switch (reader.GetString(2)[0])
                    {
                        case 'I':
                        case 'U':
                            HashSet<Guid> entry;
                            if (!current.TryGetValue(collection, out entry))
                                current[collection] = entry = new HashSet<Guid>();
                            entry.Add(device);
                            break;
                        default:
                            if (current.TryGetValue(collection, out entry))
                            {
                                entry.Remove(device);
                                if (entry.Count == 0)
                                    current.Remove(collection);
                            }
                            break;
                    }
                }

                // A full reply without rows yields an empty map rather than the previous one.
                if (rowcount == 0 && incremental == false)
                    current = new Dictionary<Guid, HashSet<Guid>>();
            }

            return current;
        }

        /// <summary>
        ///     Listet eine Menge an DeviceCollectionMember-Datensätzen
        /// </summary>
        /// <returns>Liste von Devices</returns>
        /// <exception cref="DalUnexpectedException">Die Datenbank hat nicht wie erwartet reagiert</exception>
        public static IEnumerable<Guid> Resolve(Guid device, CacheBehavior behavior) {
            QueryOptions options;
            // As in List, behavior is processed on first enumeration, and only Bypass queries the
            // database.
            CacheScope.Process(ref behavior, out options);
            if (behavior == CacheBehavior.Bypass)
                using (var reader = Database.Query(
                    COMMAND_RESOLVE,
                    QueryHint.Default,
                    options | QueryOptions.ReadOnly,
                    new SqlParameter(Resources.DatabaseLegacy.Parameter_COMMON_DEVICECOLLECTIONMEMBERS_DEVICE, device)))
                    while (reader.Read())
                        yield return reader.GetGuid(0);
            else {
                HashSet<Guid> groups;
                // Looks device up as a key in the cached map and yields its set; a missing key
                // yields nothing.
                if (List(behavior).TryGetValue(device, out groups))
                    foreach (var group in groups)
                        yield return group;
            }
        }

        /// <summary>
        ///     Entfernt ein Datensatz der Entität DeviceCollectionMember
        /// </summary>
        /// <param name="data">Zu löschendes Datenobjekt</param>
        /// <returns>Wenn true, wurde der Datensatz in der Datenbank gefunden und gelöscht</returns>
        /// <exception cref="DalUnexpectedException">Die Datenbank hat nicht wie erwartet reagiert</exception>
        public static bool Remove(DeviceCollectionMember data) {
            QueryOptions options;
            CacheScope.Process(out options);
            // Returns true when at least one row was affected; unlike Add, zero rows gives false
            // rather than an exception.
            return Database.Execute(
                COMMAND_REMOVE,
                options,
                new SqlParameter(Resources.DatabaseLegacy.Parameter_COMMON_DEVICECOLLECTIONMEMBERS_PARENT, data.Parent),
                new SqlParameter(Resources.DatabaseLegacy.Parameter_COMMON_DEVICECOLLECTIONMEMBERS_DEVICE, data.Device)
            ) > 0;
        }

        /// <summary>Cache scope keys.</summary>
        private static class Cache
        {
            internal static class Assembly
            {
                internal static class Keys
                {
                    internal static class Compliance
                    {
                        /// <summary>
                        /// Key under which the current cache scope stores the map read by the
                        /// private List.
                        /// </summary>
                        internal const string DEVICE_COLLECTION_MEMBERS_LIST = Constants.CachePrefix + ".DeviceCollectionMembers.List";
                    }
                }
            }
        }
    }
}
