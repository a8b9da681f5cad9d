/*
 * Opens one JSON-backed database file and exposes its collections as static tables for the
 * data-access classes. Initialize must run before anything else. It creates and starts the
 * connection, binds each named collection, sets ObjectVersion as each collection's row-version
 * field and ensures its indexes, and then seeds a default user into an empty user table.
 * BeginTransaction and TruncateJournal pass straight through to the connection, so they also need
 * Initialize to have run.
 */
using Galdezo.Json.Db;

namespace Galdezo.Satellite.DAL
{
    public static class Database
    {
        public static JsonDatabase Connection { get; private set; }

        /// <summary>
        /// These table properties stay null until Initialize assigns them.
        /// </summary>
        internal static JsonCollection<Zone> ZoneTable { get; private set; }
        internal static JsonCollection<Connector> ConnectorTable { get; private set; }
        internal static JsonCollection<Content> ContentTable { get; private set; }
        internal static JsonCollection<ZoneContent> ZoneContentTable { get; private set; }
        internal static JsonCollection<Server> ServerTable { get; private set; }
        internal static JsonCollection<System> SystemTable { get; private set; }
        internal static JsonCollection<Setting> SettingTable { get; private set; }
        internal static JsonCollection<User> UserTable { get; private set; }

        public static JsonTransaction BeginTransaction()
        {
            return Connection.BeginTransaction();
        }

        /// <summary>
        /// Calling this again replaces Connection and every table property with new objects for the
        /// given file, and compress is passed unchanged to JsonDatabase.
        /// </summary>
        public static void Initialize(string filename, bool compress = true)
        {
            Connection = new JsonDatabase(filename, compress);

            Connection.Start();

            #region Zone's

            ZoneTable = Connection.Get<Zone>("zone");
            ZoneTable.RowVersion("ObjectVersion");
            // Zones are unique by ID, by Name and by Path, each through its own unique hash index.
            ZoneTable.EnsureIndex(JsonCollectionIndex.Create("idx_id", true, JsonCollectionIndexType.Hash, "ID"));
            ZoneTable.EnsureIndex(JsonCollectionIndex.Create("idx_name", true, JsonCollectionIndexType.Hash, "Name"));
            ZoneTable.EnsureIndex(JsonCollectionIndex.Create("idx_path", true, JsonCollectionIndexType.Hash, "Path"));

            #endregion

            #region Connector's

            ConnectorTable = Connection.Get<Connector>("connector");
            ConnectorTable.RowVersion("ObjectVersion");
            // The unique index covers Parent and ID together, so only the pair must be unique, not
            // ID alone; Connectors matches on both fields in every single-row query.
            ConnectorTable.EnsureIndex(JsonCollectionIndex.Create("idx_id", true, JsonCollectionIndexType.Hash, "Parent",
                "ID"));

            #endregion

            #region Content's

            ContentTable = Connection.Get<Content>("content");
            ContentTable.RowVersion("ObjectVersion");
            ContentTable.EnsureIndex(JsonCollectionIndex.Create("idx_id", true, JsonCollectionIndexType.Hash, "ID"));
            // Contents.Add depends on this unique Size and Hash index when GetOrAdd looks up an
            // existing row by those two fields.
            ContentTable.EnsureIndex(JsonCollectionIndex.Create("idx_content", true, JsonCollectionIndexType.Hash, "Size",
                "Hash"));

            #endregion

            #region ZoneContent's

            ZoneContentTable = Connection.Get<ZoneContent>("zonecontent");
            ZoneContentTable.RowVersion("ObjectVersion");
            // ZoneContent, Server and Setting rows use the same composite Parent and ID key as
            // connectors.
            ZoneContentTable.EnsureIndex(JsonCollectionIndex.Create("idx_id", true, JsonCollectionIndexType.Hash, "Parent",
                "ID"));

            #endregion

            #region Server's

            ServerTable = Connection.Get<Server>("server");
            ServerTable.RowVersion("ObjectVersion");
            ServerTable.EnsureIndex(JsonCollectionIndex.Create("idx_id", true, JsonCollectionIndexType.Hash, "Parent",
                "ID"));

            #endregion

            #region Setting's

            SettingTable = Connection.Get<Setting>("setting");
            SettingTable.RowVersion("ObjectVersion");
            SettingTable.EnsureIndex(JsonCollectionIndex.Create("idx_id", true, JsonCollectionIndexType.Hash, "Parent",
                "ID"));

            #endregion

            #region User's

            UserTable = Connection.Get<User>("user");
            UserTable.RowVersion("ObjectVersion");
            UserTable.EnsureIndex(JsonCollectionIndex.Create("idx_id", true, JsonCollectionIndexType.Hash, "ID"));
            // Usernames are unique, in addition to IDs.
            UserTable.EnsureIndex(JsonCollectionIndex.Create("idx_username", true, JsonCollectionIndexType.Hash,
                "Username"));

            #endregion

            #region System's

            SystemTable = Connection.Get<System>("system");
            SystemTable.RowVersion("ObjectVersion");
            // System rows are unique by ID only.
            SystemTable.EnsureIndex(JsonCollectionIndex.Create("idx_id", true, JsonCollectionIndexType.Hash, "ID"));

            #endregion

            #region Apply initial information

            // Only an empty user table is seeded, so reopening an existing file never adds the
            // default user again.
            if (UserTable.Count == 0)
            {
                UserTable.Insert(new User
                {
                    Username = "galdezo",
                    DisplayName = "Galdezo",
                    Enabled = true
                });
            }

            #endregion
        }

        public static void TruncateJournal()
        {
            Connection.TruncateJournal();
        }
    }
}
