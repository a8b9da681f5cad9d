/*
 * Holds the process-wide JsonDatabase connection and its six typed collections, which static
 * helpers such as Contents and Events use directly. Initialize must run before any of them,
 * because each property stays null until Initialize sets it. It opens the file, attaches the
 * optional file-created handler and starts the connection. It then binds each collection to its
 * stored name, its RowVersion field and a hash index over its key fields.
 */
using Galdezo.Json.Db;

namespace Galdezo.Agent.DAL
{
    /// <summary> Provides database functionality. </summary>
    public static class Database
    {
        /// <summary> Gets or private sets the connection. </summary>
        /// <value> The connection. </value>
        public static JsonDatabase Connection { get; private set; }

        /// <summary>
        /// The collections are internal, so only classes in this assembly reach them.
        /// </summary>
        internal static JsonCollection<Zone> Zones { get; private set; }
        internal static JsonCollection<Workspace> Workspaces { get; private set; }
        internal static JsonCollection<Event> Events { get; private set; }
        internal static JsonCollection<Package> Packages { get; private set; }
        internal static JsonCollection<PackageState> PackageStates { get; private set; }
        internal static JsonCollection<Content> Contents { get; private set; }

        public static JsonTransaction BeginTransaction(bool autoCommit = true)
        {
            // Throws if Initialize has not run, because Connection is still null.
            return Connection.BeginTransaction(autoCommit);
        }

        public static void Initialize(string filename, bool compress = true, JsonDatabase.FileCreatedEventHandler fileCreatedEventHandler = null)
        {
            Connection = new JsonDatabase(filename, compress);

            if (fileCreatedEventHandler != null)
            {
                // The handler is attached before Start, so it is already subscribed when the
                // connection starts.
                Connection.FileCreated += fileCreatedEventHandler;
            }

            Connection.Start();

            Database.Zones = Database.Connection.Get<Zone>("Zones");
            // Names the field that carries each row's version; each collection below gets the same
            // setting.
            Database.Zones.RowVersion("RowVersion");

            Database.Zones.EnsureIndex(JsonCollectionIndex.Create("SX_Zones_ID", true, JsonCollectionIndexType.Hash, nameof(Zone.ID)));

            Database.Contents = Database.Connection.Get<Content>("Agent_Contents");
            Database.Contents.RowVersion("RowVersion");

            // Keys contents on Parent plus ID, matching the Parent and ID filters that the
            // Contents helpers use.
            Database.Contents.EnsureIndex(JsonCollectionIndex.Create("SX_Agent_Contents_Parent_ID", true, JsonCollectionIndexType.Hash, nameof(Content.Parent), nameof(Content.ID)));

            Database.Workspaces = Database.Connection.Get<Workspace>("Workspaces");
            Database.Workspaces.RowVersion("RowVersion");

            Database.Workspaces.EnsureIndex(JsonCollectionIndex.Create("SX_Workspaces_Collection_Name", true, JsonCollectionIndexType.Hash, nameof(Workspace.Parent), nameof(Workspace.UserName)));

            Database.PackageStates = Database.Connection.Get<PackageState>("Package_States");
            Database.PackageStates.RowVersion("RowVersion");

            Database.PackageStates.EnsureIndex(JsonCollectionIndex.Create("SX_Package_States_Collection_Name_Platform", true, JsonCollectionIndexType.Hash, nameof(PackageState.Parent), nameof(PackageState.ID), nameof(PackageState.UserName)));

            Database.Packages = Database.Connection.Get<Package>("Packages");
            Database.Packages.RowVersion("RowVersion");

            Database.Packages.EnsureIndex(JsonCollectionIndex.Create("SX_Packages_Collection_Name", true, JsonCollectionIndexType.Hash, nameof(Package.Parent), nameof(Package.ID)));

            Database.Events = Database.Connection.Get<Event>("Agent_Events");
            Database.Events.RowVersion("RowVersion");

            // Because nameof yields only the member names, this index covers the Events
            // collection's Parent and ID fields.
            Database.Events.EnsureIndex(JsonCollectionIndex.Create("SX_Agent_Events_Parent_ID", true, JsonCollectionIndexType.Hash, nameof(Content.Parent), nameof(Content.ID)));
        }

        public static void TruncateJournal()
        {
            // Passes the call to the connection, so Initialize must also have run first.
            Database.Connection.TruncateJournal();
        }
    }
}
