/*
 * Reads the database path and compression flag from the agent configuration and initializes the
 * data layer with a callback that calls Secure on each reported file path. Only then are the zone
 * collection created and the agent initialized. Transactions and journal truncation pass straight
 * through to the data layer.
 */
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.Json.Db;
using System.IO;

namespace Galdezo.Agent.BLL
{
    public static class Database
    {
        public static Zones Zones { get; private set; }

        public static void Initialize()
        {
            string path = Config.Configuration.Agent.Database.Path;
            bool compress = Config.Configuration.Agent.Database.Compress;

            DAL.Database.Initialize(
                path, compress,
                (sender, e) => new FileInfo(e.Path).Secure(FileSystemPermissions.ReadWrite, FileSystemPermissions.None)
            );

            Zones = new Zones();

            Agent.Initialize();
        }

        public static JsonTransaction BeginTransaction(bool autoCommit=true)
        {
            return DAL.Database.BeginTransaction(autoCommit);
        }

        public static void TruncateJournal()
        {
            DAL.Database.TruncateJournal();
        }
    }
}
