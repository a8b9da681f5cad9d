/*
 * Reads and writes settings kept per parent Guid. Reads are answered either by database table
 * functions directly or from an in-memory snapshot of every parent's settings. The snapshot is a
 * map from parent to a name-keyed map of Setting, and a CacheSynchronizer produces it through the
 * two-argument Database_Settings. That method either rebuilds the map or, when the database
 * reports an incremental result, applies the changed rows to a copy of the previous map. Get and
 * both List overloads resolve inheritance over an ordered parent list: the first parent's own
 * values win, later parents fill gaps, and forced values from later parents override. Every public
 * method first calls CacheScope.Process to obtain query options.
 */
using Galdezo.Cache;
using Galdezo.DAL;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace Galdezo.Server.DAL
{
    /// <summary>
    /// Galdezo settings data access layer.
    /// </summary>
    public static class Settings
    {
        // synchronization
        static long version;
        /// <summary>
        /// Owns the shared snapshot of all settings, keyed by parent and then by setting name;
        /// version holds the number the last synchronization returned and is sent back on the next
        /// one.
        /// </summary>
        static readonly CacheSynchronizer<Dictionary<Guid, Dictionary<string, Setting>>> syncInfo = new CacheSynchronizer<Dictionary<Guid, Dictionary<string, Setting>>>(new CacheSynchronizer<Dictionary<Guid, Dictionary<string, Setting>>>.SynchronizeCallback(Database_Settings));

        /// <summary>
        /// Supplies the snapshot for the cached read paths. With an active CacheScope, the value is
        /// requested from it under this method's name, with the synchronizer as the loader; with no
        /// scope, or when the scope returns null, the synchronizer is asked directly.
        /// </summary>
        private static Dictionary<Guid, Dictionary<string, Setting>> Database_Settings(CacheBehavior behavior)
        {
            return CacheScope.Current?.Get<Dictionary<Guid, Dictionary<string, Setting>>>(nameof(Database_Settings), ref behavior, () => syncInfo.Value(ref behavior)) ?? syncInfo.Value(behavior);
        }

        // queries
        static readonly string settingsGetEffectiveQuery = "SELECT [PR_Parent], [PR_Name], [PR_Value], [PR_Force], [PR_ObjectVersion] FROM [DAL].[Settings_Query_Parent] (@Parent, @Name)";
        static readonly string settingsListQuery = "SELECT [PR_Parent], [PR_Name], [PR_Value], [PR_Force], [PR_ObjectVersion] FROM [DAL].[Settings_Query_List] (@Parents)";
        static readonly string settingsGetForParentsQuery = "SELECT [PR_Parent], [PR_Name], [PR_Value], [PR_Force], [PR_ObjectVersion] FROM [DAL].[Settings_Query_Parents] (@Parents, @CascadeParent)";
        /// <summary>
        /// Returns two result sets in order: first one row with the new version and a flag that
        /// decides incremental application, then one row per changed setting with a change code in
        /// the third column.
        /// </summary>
        static readonly string settingsSynchronizeQuery = "SELECT [PR_Version], [PR_FullSync] FROM [DAL].[Settings_Synchronized] (@Version); SELECT [PR_Name], [PR_Parent], [PR_Change], [PR_Value], [PR_Force], [PR_ObjectVersion] FROM [DAL].[Settings_Synchronized_Details] (@Version);";
        static readonly string settingsSetCommand = "EXEC [DAL].[Settings_Set] @ID, @Parent, @Value, @Force";
        static readonly string settingsUnsetCommand = "EXEC [DAL].[Settings_Unset] @Parent, @Name";
        static readonly string settingsResetCommand = "EXEC [DAL].[Settings_Reset] @Parent";

        /// <summary>
        /// Stores the setting in the galdezo database.
        /// </summary>
        /// <param name="data">the setting</param>
        public static void Set(Setting data)
        {
            QueryOptions options;

            CacheScope.Process(out options);
            // A null Value is sent as DBNull.Value, because a SqlParameter whose value is null is
            // not sent as SQL NULL.
            Database.Execute(settingsSetCommand, options,
              new SqlParameter("@ID", data.ID),
              new SqlParameter("@Parent", data.Parent),
              new SqlParameter("@Value", (object)data.Value ?? DBNull.Value),
              new SqlParameter("@Force", data.Force));

            // The stored row's timestamp is not read back, so ObjectVersion is cleared to 0 before
            // Commit instead of keeping the value the instance was loaded with.
            data.ObjectVersion = 0;

            data.Commit();
        }

        /// <summary>
        /// Fetches a setting based on its name and parents.
        /// </summary>
        /// <param name="parents">the ids of the parents that shall be searched, the first one being the intended parent</param>
        /// <param name="id">the setting name</param>
        /// <param name="behavior">the cache behavior</param>
        /// <param name="access">the cache access mode</param>
        /// <returns>the setting or null if it does not exist</returns>
        public static Setting Get(ICollection<Guid> parents, string id, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;

            // Behavior and access are passed by ref so the current scope can change them, and the
            // bypass decision below uses the adjusted behavior.
            CacheScope.Process(ref behavior, ref access, out options);

            // First throws InvalidOperationException on an empty collection, so callers must pass
            // at least the intended parent.
            Guid primalParent = parents.First();
            if (behavior == CacheBehavior.Bypass)
            {
                using (SqlDataReader reader = Database.Query(settingsGetEffectiveQuery, QueryHint.Default, options | QueryOptions.ReadOnly,
                  new SqlParameter("@Name", id),
                  TableTypeParameters.List("@Parent", parents)))
                {
                    // Only the first returned row is used, and zero rows yields null.
                    if (reader.Read())
                        return ParseSettingPublic(reader, primalParent, access);
                }

                return null;
            }

            // get inherited settings
            Dictionary<Guid, Dictionary<string, Setting>> cmap = Database_Settings(behavior);
            Setting setting = null;

            // Parents are scanned in order. The intended parent's own entry is taken as it is. An
            // entry from any other parent becomes an inherited copy re-parented to the intended
            // parent, and it replaces an earlier result only when nothing was found yet or it is
            // forced. Example: for parents [A, B, C] with name x set to 1 on A, 2 on B and a
            // forced 3 on C, the result is an inherited 3. If C's value were not forced, A's 1
            // would be kept.
            foreach (Guid parent in parents)
            {
                Dictionary<string, Setting> settingsMap;
                Setting current;
                if (cmap.TryGetValue(parent, out settingsMap) && settingsMap.TryGetValue(id, out current))
                {
                    if (parent.Equals(primalParent))
                        setting = current;
                    else if (setting == null || current.Force)
                        setting = new Setting(current.ID) { Inherited = true, Parent = primalParent, Value = current.Value, Force = current.Force, ObjectVersion = current.ObjectVersion };
                }
            }

            // No parent in the list defines the name, so Instance is never reached.
            if (setting == null)
                return null;

            return setting.Instance<Setting>(access);
        }

        /// <summary>
        /// Fetches all settings of the specified parents.
        /// </summary>
        /// <param name="parents">the ids of the parents that shall be searched for settings, the first one being the intended parent</param>
        /// <param name="behavior">the cache behavior</param>
        /// <param name="access">the cache access mode</param>
        /// <returns>all matching settings</returns>
        public static IEnumerable<Setting> List(ICollection<Guid> parents, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;

            // Because this method is an iterator, Process, the snapshot lookup and any query run
            // only once the caller starts enumerating. In bypass mode the reader stays open until
            // enumeration ends or the enumerator is disposed.
            CacheScope.Process(ref behavior, ref access, out options);

            Guid primalParent = parents.First();
            if (behavior == CacheBehavior.Bypass)
            {
                // Rows are yielded in the order the database function returns them, and each is
                // marked inherited when its parent column differs from the intended parent.
                using (SqlDataReader reader = Database.Query(settingsListQuery, QueryHint.Default, options | QueryOptions.ReadOnly,
                  TableTypeParameters.List("@Parents", parents)))
                {
                    while (reader.Read())
                        yield return ParseSettingPublic(reader, primalParent, access);
                }

                yield break;
            }

            // Results are collected per name with ordinal comparison, the same comparer the
            // snapshot's inner maps use.
            Dictionary<string, Setting> primalSettings = new Dictionary<string, Setting>(16, StringComparer.Ordinal);
            Dictionary<Guid, Dictionary<string, Setting>> cmap = Database_Settings(behavior);

            foreach (Guid parent in parents)
            {
                Dictionary<string, Setting> settingsMap;
                // The intended parent's own settings are copied in unchanged and overwrite any
                // entry already present under the same name.
                if (parent.Equals(primalParent))
                {
                    if (cmap.TryGetValue(primalParent, out settingsMap))
                        foreach (KeyValuePair<string, Setting> current in settingsMap)
                            primalSettings[current.Key] = current.Value;

                    continue;
                }

                if (cmap.TryGetValue(parent, out settingsMap))
                {
                    foreach (KeyValuePair<string, Setting> current in settingsMap)
                    {
                        // Same precedence as Get: a later parent fills a missing name, or replaces
                        // the current entry with an inherited copy when its value is forced.
                        // Example: parents [A, B], where A defines y and z and B defines y forced
                        // and z unforced, give an inherited copy of B's y and A's own z.
                        if (!primalSettings.ContainsKey(current.Key) || current.Value.Force)
                            primalSettings[current.Key] = new Setting(current.Value.ID) { Inherited = true, Parent = primalParent, Value = current.Value.Value, Force = current.Value.Force, ObjectVersion = current.Value.ObjectVersion };
                    }
                }
            }

            // Each entry, whether own or an inherited copy, is passed through Instance with the
            // caller's access mode as it is yielded.
            foreach (KeyValuePair<string, Setting> current in primalSettings)
                yield return current.Value.Instance<Setting>(access);
        }

        /// <summary>
        /// Fetches settings based on their name and parents.
        /// </summary>
        /// <param name="parents">the ids of the parents that shall be searched for settings, the first one being the intended parent</param>
        /// <param name="names">the setting names</param>
        /// <param name="behavior">the cache behavior</param>
        /// <param name="access">the cache access mode</param>
        /// <returns>all matching settings</returns>
        public static IEnumerable<Setting> List(ICollection<Guid> parents, IEnumerable<string> names, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;

            // Deferred like the other List overload, so nothing below runs until enumeration
            // begins.
            CacheScope.Process(ref behavior, ref access, out options);

            Guid primalParent = parents.First();
            if (behavior == CacheBehavior.Bypass)
            {
                // Both the parent list and the name list are sent as table-valued parameters, so
                // the name filter is applied in the database function.
                using (SqlDataReader reader = Database.Query(settingsGetForParentsQuery, QueryHint.Default, options | QueryOptions.ReadOnly,
                  TableTypeParameters.List("@Parents", parents),
                  TableTypeParameters.List("@CascadeParent", names)))
                {
                    while (reader.Read())
                        yield return ParseSettingPublic(reader, primalParent, access);
                }

                yield break;
            }

            Dictionary<string, Setting> primalSettings = new Dictionary<string, Setting>(16, StringComparer.Ordinal);
            // Duplicate names collapse in the set, and the default string comparer of
            // HashSet<string> compares ordinally, matching the snapshot maps.
            HashSet<string> nameSet = new HashSet<string>(names);
            Dictionary<Guid, Dictionary<string, Setting>> cmap = Database_Settings(behavior);

            foreach (Guid parent in parents)
            {
                Dictionary<string, Setting> settingsMap;
                if (parent.Equals(primalParent))
                {
                    if (cmap.TryGetValue(primalParent, out settingsMap))
                        foreach (KeyValuePair<string, Setting> current in settingsMap)
                            if (nameSet.Contains(current.Key))
                                primalSettings[current.Key] = current.Value;

                    continue;
                }

                if (cmap.TryGetValue(parent, out settingsMap))
                {
                    foreach (KeyValuePair<string, Setting> current in settingsMap)
                    {
                        // Names outside the requested set are skipped before precedence is
                        // applied, so the result never holds names that were not asked for.
                        if (!nameSet.Contains(current.Key))
                            continue;

                        if (!primalSettings.ContainsKey(current.Key) || current.Value.Force)
                            primalSettings[current.Key] = new Setting(current.Value.ID) { Inherited = true, Parent = primalParent, Value = current.Value.Value, Force = current.Value.Force, ObjectVersion = current.Value.ObjectVersion };
                    }
                }
            }

            foreach (KeyValuePair<string, Setting> current in primalSettings)
                yield return current.Value.Instance<Setting>(access);
        }

        /// <summary>
        /// Parses a setting from sql reader.
        /// </summary>
        /// <param name="reader">the sql data reader</param>
        /// <param name="intendedParent">the intended setting parent</param>
        /// <param name="access">the desired cache access mode</param>
        /// <returns>the setting</returns>
        private static Setting ParseSettingPublic(SqlDataReader reader, Guid intendedParent, CacheAccess access)
        {
            /*
             * [PR_Parent], [PR_Name], [PR_Value], [PR_Force], [PR_ObjectVersion]
             */

            Guid actualParent = reader.GetGuid(0);
            // The second column becomes the ID. Inherited is set when the row came from a parent
            // other than the intended one: a row from parent B, read for intended parent A, is
            // reported under A as inherited.
            Setting setting = new Setting(reader.GetString(1)) { Parent = intendedParent, Inherited = !intendedParent.Equals(actualParent) };
            setting.Value = !reader.IsDBNull(2) ? reader.GetString(2) : null;
            setting.Force = reader.GetBoolean(3);
            setting.ObjectVersion = reader.GetTimestamp(4);

            return setting.InstanceSelf<Setting>(access);
        }

        /// <summary>
        /// Copies both dictionary levels so the copy can be modified while the map passed in stays
        /// unchanged. The Setting objects are shared between the old and new maps, and the inner
        /// maps keep ordinal name comparison.
        /// </summary>
        static Dictionary<Guid, Dictionary<string, Setting>> clone_Settings(Dictionary<Guid, Dictionary<string, Setting>> settings)
        {
            Dictionary<Guid, Dictionary<string, Setting>> clone = new Dictionary<Guid, Dictionary<string, Setting>>(settings.Count);
            foreach (KeyValuePair<Guid, Dictionary<string, Setting>> currentParentSettings in settings)
                clone[currentParentSettings.Key] = new Dictionary<string, Setting>(currentParentSettings.Value, StringComparer.Ordinal);

            return clone;
        }

        /// <summary>
        /// Retrieves incremental changes.
        /// </summary>
        /// <param name="settings">the current version of the settings or null to retrieve all data</param>
        /// <returns>the updated dictionary of settings</returns>
        static Dictionary<Guid, Dictionary<string, Setting>> Database_Settings(object value, Dictionary<Guid, Dictionary<string, Setting>> settings)
        {
            QueryOptions options;

            CacheScope.Process(out options);

            // A null settings map asks for everything by sending version 0; otherwise the version
            // stored by the last run is sent.
            using (SqlDataReader reader = Database.Query(settingsSynchronizeQuery, QueryHint.Default, (options | QueryOptions.ReadOnly | QueryOptions.None) & ~QueryOptions.None, new SqlParameter("@Version", settings != null ? version : 0)))
            {
                if (!reader.Read())
                    throw new DalUnexpectedException("synchronize settings: missing version column");

                // Version is stored as soon as the first result set is read, before any detail
                // rows are processed.
                version = reader.GetInt64(0);
                // Rows are applied to a copy of the existing map only when the first result's flag
                // is true and a previous map exists. Otherwise the map is rebuilt from the detail
                // rows alone.
                bool incremental = reader.GetBoolean(1) && settings != null;

                if (!reader.NextResult())
                {
                    // Version is set back to 0, so the value just read is not kept after a failed
                    // synchronization.
                    version = 0;
                    throw new DalUnexpectedException("synchronize settings: missing details result set");
                }

                int count = 0;
                while (reader.Read())
                {
                    // The new map is created only on the first detail row, so an incremental run
                    // with no changes returns the very instance that was passed in. A
                    // non-incremental run starts from an empty map sized to the previous parent
                    // count.
                    if (count++ == 0)
                        settings = incremental ? clone_Settings(settings) : new Dictionary<Guid, Dictionary<string, Setting>>(settings != null ? settings.Count : 0);

                    /*
                     * [PR_Name], [PR_Parent], [PR_Change], [PR_Value], [PR_Force], [PR_ObjectVersion]
                     */

                    string settingName = reader.GetString(0);
                    Guid settingParent = reader.GetGuid(1);
                    Dictionary<string, Setting> settingsMap;

                    switch (reader.GetString(2)[0])
                    {
                        case 'U':
                        case 'I':
                            if (!settings.TryGetValue(settingParent, out settingsMap))
                                settings[settingParent] = settingsMap = new Dictionary<string, Setting>(1, StringComparer.Ordinal);

                            // Snapshot entries keep Inherited at its default, because inherited
                            // copies are only created when Get or List read the snapshot.
                            settingsMap[settingName] = new Setting(settingName) { Parent = settingParent, Value = !reader.IsDBNull(3) ? reader.GetString(3) : null, Force = reader.GetBoolean(4), ObjectVersion = reader.GetTimestamp(5) };
                            break;
                        default:
                            // Removing an absent name does nothing. A parent whose map becomes
                            // empty is dropped, so the snapshot never holds an empty inner map.
                            if (settings.TryGetValue(settingParent, out settingsMap))
                            {
                                settingsMap.Remove(settingName);
                                if (settingsMap.Count == 0)
                                    settings.Remove(settingParent);
                            }
                            break;
                    }
                }

                // A non-incremental run with no detail rows yields an empty map rather than the
                // map passed in.
                if (count == 0 && !incremental)
                    settings = new Dictionary<Guid, Dictionary<string, Setting>>();
            }

            // Example: the previous map holds parent P with names a and b. An incremental run
            // returning a U row for P.c and a row with another code for P.a returns a new map in
            // which P holds b and c, while the map passed in still holds a and b.
            return settings;
        }

        /// <summary>
        /// Removes an existing setting by its parent using the specified name
        /// </summary>
        /// <param name="parent">the parent of the setting</param>
        /// <param name="name">the name of the setting</param>
        /// <returns>true, if the setting was removed, false if not defined</returns>
        public static bool Unset(Guid parent, string name)
        {
            QueryOptions options;

            CacheScope.Process(out options);
            // Returns true when the command reports at least one affected row, and false for a
            // count of zero or less.
            return Database.Execute(settingsUnsetCommand, options,
              new SqlParameter("@Parent", parent),
              new SqlParameter("@Name", name)) > 0;
        }

        /// <summary>
        /// Removes all existing settings from the specified parent
        /// </summary>
        /// <param name="parent">the parent of the setting</param>
        /// <returns>true, if the setting was removed, false if not defined</returns>
        public static bool Reset(Guid parent)
        {
            QueryOptions options;

            CacheScope.Process(out options);
            // As with Unset, the result only says whether the command reported any affected row.
            return Database.Execute(settingsResetCommand, options, new SqlParameter("@Parent", parent)) > 0;
        }
    }
}
