using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Galdezo.Cache;
using Galdezo.Server.BLL;
using Xunit;
using Action = Galdezo.Server.BLL.Action;
using Database = Galdezo.Server.BLL.Database;

namespace Galdezo.Tests.ServerBLL
{
    /// <summary>
    /// The business layer started as the server starts it: its configuration names the SQL stand-in's database file
    /// with the shipped schema and first-run rows. The layer connects once per process, so the first fixture's file serves all.
    /// </summary>
    public sealed class PackageDatabase
    {
        internal static readonly Guid ZoneId = Guid.Parse("10000000-0000-4000-8000-000000000003");

        private static readonly object started = new object();

        public PackageDatabase()
        {
            lock (started)
            {
                if (Galdezo.DAL.Database.Connection != null)
                    return;

                var file = Path.Combine(Path.GetTempPath(), "galdezo-bll-" + Guid.NewGuid().ToString("N") + ".db");
                var config = file + ".json";
                File.WriteAllText(config, "{ \"ServerID\": \"10000000-0000-4000-8000-000000000002\", \"SystemID\": \"10000000-0000-4000-8000-000000000001\", " +
                    "\"ConnectionString\": \"Data Source=127.0.0.1;Initial Catalog=Galdezo;AttachDbFilename=" + file.Replace("\\", "\\\\") +
                    ";Initial Scripts=sql/schema.sql,sql/change-tracking.sql,sql/first-run.sql\" }");
                Galdezo.Server.Config.Configuration.Load(config);
                Database.Initialize();
            }
        }
    }

    /// <summary>A zone's packages, their snapshots and action sets through the business layer.</summary>
    [Collection("Database")]
    public sealed class PackageTests : IClassFixture<PackageDatabase>
    {
        [Fact]
        public void Package_WithActionSet_IsReadBack()
        {
            using (new EnvironmentScope(EnvironmentContext.System))
            {
                var zone = Database.System.Zones.Get(PackageDatabase.ZoneId, CacheBehavior.Bypass);

                var package = new Package { Name = "Editor-" + Guid.NewGuid().ToString("N"), Type = "Software" };
                zone.Packages.Add(package);
                var snapshot = new PackageSnapshot { Name = "1.0" };
                package.Snapshots.Add(snapshot);
                var set = new ActionSet { Name = "Install", Type = ActionSetType.Install };
                snapshot.ActionSets.Add(set);
                set.Actions.Add(new Action { Name = "Run setup", Type = ActionTypes.Process, Settings = new Dictionary<string, object> { ["path"] = "setup.exe" } });

                var read = zone.Packages.Get(package.ID, CacheBehavior.Bypass, CacheAccess.Read);
                Assert.Equal(package.Name, read.Name);
                var readSet = read.Snapshots.Get(snapshot.ID, CacheBehavior.Bypass, CacheAccess.Read).ActionSets.List(CacheBehavior.Bypass, CacheAccess.Read).Single();
                Assert.Equal(ActionSetType.Install, readSet.Type);
                var action = readSet.Actions.List(CacheBehavior.Bypass, CacheAccess.Read).Single();
                Assert.Equal(ActionTypes.Process, action.Type);
                Assert.Equal("setup.exe", action.Settings["path"].ToString());
            }
        }
    }
}
