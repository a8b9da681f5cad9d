using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Server.DAL;
using Xunit;

namespace Galdezo.Tests.ServerDAL
{
    /// <summary>A new database file with the shipped schema, change tracking and first-run rows, for the whole class.</summary>
    public sealed class ServerDatabase : IDisposable
    {
        internal static readonly Guid SystemId = Guid.Parse("10000000-0000-4000-8000-000000000001");
        internal static readonly Guid ServerId = Guid.Parse("10000000-0000-4000-8000-000000000002");
        internal static readonly Guid ZoneId = Guid.Parse("10000000-0000-4000-8000-000000000003");

        private readonly string file = Path.Combine(Path.GetTempPath(), "galdezo-server-" + Guid.NewGuid().ToString("N") + ".db");

        public ServerDatabase()
        {
            // As the server configuration names them: the stand-in runs the scripts on the new file.
            Database.Connection = "Data Source=127.0.0.1;Initial Catalog=Galdezo;AttachDbFilename=" + file +
                ";Initial Scripts=sql/schema.sql,sql/change-tracking.sql,sql/first-run.sql";
        }

        public void Dispose()
        {
            foreach (var path in Directory.GetFiles(Path.GetDirectoryName(file), Path.GetFileName(file) + "*"))
                File.Delete(path);
        }
    }

    /// <summary>Galdezo.Server.DAL (074) on the SQL Server stand-in, one test per entity family.</summary>
    [Collection("Database")]
    public sealed class ServerDalTests : IClassFixture<ServerDatabase>
    {
        // As the local identity source hashes a password.
        private static byte[] Hash(string password) =>
            SHA256.HashData(Encoding.UTF8.GetBytes("4a696d2053686570617264" + password + ServerDatabase.SystemId));

        [Fact]
        public void FirstRunRowsAndServers()
        {
            Assert.Equal(1, Schema.Get(CacheBehavior.Bypass));
            Assert.NotEmpty(Systems.Get(ServerDatabase.SystemId, CacheBehavior.Bypass).Secret);
            Assert.Equal(ServerDatabase.ZoneId, Zones.GetPrimary(CacheBehavior.Bypass, CacheAccess.Read).ID);
            Assert.Equal("admin", Users.Authenticate(ServerDatabase.ZoneId, "admin", Hash("admin")).Username);

            var primary = Servers.Get(ServerDatabase.ServerId, CacheBehavior.Bypass, CacheAccess.ReadWrite);
            Assert.Equal((byte)1, primary.Type);
            var satellite = new Galdezo.Server.DAL.Server { Parent = ServerDatabase.ZoneId, Name = "sat", Type = 2, FQDN = "sat.local", IP = "127.0.0.2", Version = "3.9" };
            Servers.Add(satellite);
            Assert.Throws<DalDuplicateException>(() => Servers.Add(new Galdezo.Server.DAL.Server { Parent = ServerDatabase.ZoneId, Name = "sat", Type = 2, FQDN = "x", IP = "x", Version = "x" }));

            satellite.Maintenance = true;
            satellite.URL = "https://sat.local/";
            Servers.Modify(satellite);
            var read = Servers.Get(ServerDatabase.ZoneId, "sat", CacheBehavior.Bypass, CacheAccess.Read);
            Assert.True(read.Maintenance);
            Assert.Equal("https://sat.local/", read.URL);
            Assert.Equal(new[] { ServerDatabase.ServerId, satellite.ID }.OrderBy(x => x),
                Servers.List(new[] { ServerDatabase.SystemId, ServerDatabase.ZoneId }, CacheBehavior.Bypass, CacheAccess.Read).Select(x => x.ID).OrderBy(x => x));

            Assert.True(Servers.Remove(satellite.ID));
            Assert.Null(Servers.Get(satellite.ID, CacheBehavior.Bypass, CacheAccess.Read));
        }

        [Fact]
        public void Servers_CacheSynchronizesThroughChangeTracking()
        {
            Assert.Equal("primary", Servers.Get(ServerDatabase.ServerId, CacheBehavior.Fresh, CacheAccess.Read).Name);

            var server = new Galdezo.Server.DAL.Server { Parent = ServerDatabase.ZoneId, Name = "cached", Type = 2, FQDN = "c.local", IP = "127.0.0.3", Version = "3.9" };
            Servers.Add(server);
            var added = Servers.Get(server.ID, CacheBehavior.Fresh, CacheAccess.ReadWrite);
            Assert.Equal("c.local", added.FQDN);

            added.Maintenance = true;
            Servers.Modify(added);
            var modified = Servers.Get(server.ID, CacheBehavior.Fresh, CacheAccess.Read);
            Assert.True(modified.Maintenance);
            Assert.True(modified.ObjectVersion > added.ObjectVersion);

            Servers.Remove(server.ID);
            Assert.Null(Servers.Get(server.ID, CacheBehavior.Fresh, CacheAccess.Read));
            Assert.NotNull(Servers.Get(ServerDatabase.ServerId, CacheBehavior.Fresh, CacheAccess.Read));
        }

        [Fact]
        public void Zones_AddGetListModifyAndPrimary()
        {
            var zone = new Zone { Parent = ServerDatabase.SystemId, Name = "Branch", Enabled = true, VirtualHost = "branch.local", Secret = new byte[] { 1, 2, 3 } };
            Zones.Add(zone);
            Assert.Throws<DalDuplicateException>(() => Zones.Add(new Zone { Parent = ServerDatabase.SystemId, Name = "Other", Enabled = true, VirtualHost = "branch.local", Secret = new byte[1] }));

            zone.Name = "Branch office";
            zone.Description = "second zone";
            Zones.Modify(zone);
            var read = Zones.Resolve("branch.local", CacheBehavior.Bypass, CacheAccess.Read);
            Assert.Equal("Branch office", read.Name);
            Assert.Equal("second zone", read.Description);
            Assert.False(read.Primary);
            Assert.Contains(Zones.List(ServerDatabase.SystemId, CacheBehavior.Bypass, CacheAccess.Read), x => x.ID == zone.ID);

            Assert.True(Zones.SetPrimary(zone.ID));
            Assert.Equal(zone.ID, Zones.GetPrimary(CacheBehavior.Bypass, CacheAccess.Read).ID);
            Assert.False(Zones.Get(ServerDatabase.ZoneId, CacheBehavior.Bypass, CacheAccess.Read).Primary);
            Assert.True(Zones.SetPrimary(ServerDatabase.ZoneId));
        }

        [Fact]
        public void Settings_SetGetListUnsetReset()
        {
            Guid parent = Guid.NewGuid(), child = Guid.NewGuid();
            Settings.Set(new Setting("Theme") { Parent = parent, Value = "dark", Force = true });
            Settings.Set(new Setting("Theme") { Parent = child, Value = "light" });
            Settings.Set(new Setting("Language") { Parent = child, Value = "en" });
            Settings.Set(new Setting("Language") { Parent = child, Value = "de" });

            var theme = Settings.Get(new[] { child, parent }, "Theme", CacheBehavior.Bypass, CacheAccess.Read);
            Assert.Equal("dark", theme.Value);
            Assert.True(theme.Inherited);
            Assert.Equal("de", Settings.Get(new[] { child, parent }, "Language", CacheBehavior.Bypass, CacheAccess.Read).Value);
            Assert.Equal(new[] { "Language", "Theme" }, Settings.List(new[] { child }, CacheBehavior.Bypass, CacheAccess.Read).Select(x => x.ID).OrderBy(x => x));
            Assert.Equal("de", Settings.List(new[] { child }, new[] { "Language" }, CacheBehavior.Bypass, CacheAccess.Read).Single().Value);

            Assert.True(Settings.Unset(child, "Language"));
            Assert.False(Settings.Unset(child, "Language"));
            Assert.True(Settings.Reset(parent));
            Assert.Equal("light", Settings.Get(new[] { child, parent }, "Theme", CacheBehavior.Bypass, CacheAccess.Read).Value);
        }

        [Fact]
        public void Settings_CacheSynchronizesChanges()
        {
            var parent = Guid.NewGuid();
            Settings.Set(new Setting("Port") { Parent = parent, Value = "8080" });
            Assert.Equal("8080", Settings.Get(new[] { parent }, "Port", CacheBehavior.Fresh, CacheAccess.Read).Value);

            Settings.Set(new Setting("Port") { Parent = parent, Value = "9090" });
            Settings.Set(new Setting("Host") { Parent = parent, Value = "localhost" });
            Assert.Equal(new[] { "Host=localhost", "Port=9090" },
                Settings.List(new[] { parent }, CacheBehavior.Fresh, CacheAccess.Read).Select(x => x.ID + "=" + x.Value).OrderBy(x => x));

            Settings.Unset(parent, "Port");
            Assert.Null(Settings.Get(new[] { parent }, "Port", CacheBehavior.Fresh, CacheAccess.Read));
        }

        [Fact]
        public void UsersAndIdentities_AddGetListModifyRemove()
        {
            var user = new User { Parent = ServerDatabase.ZoneId, Username = "jane", Password = Hash("secret"), Mail = "jane@local" };
            Users.Add(user);
            Assert.Throws<DalDuplicateException>(() => Users.Add(new User { Parent = ServerDatabase.ZoneId, Username = "jane" }));
            Assert.Throws<DalReferencedException>(() => Users.Add(new User { Parent = Guid.NewGuid(), Username = "nobody" }));

            user.DisplayName = "Jane Doe";
            Users.Modify(user);
            Assert.Equal("Jane Doe", Users.Get(ServerDatabase.ZoneId, "jane", CacheBehavior.Bypass, CacheAccess.Read).DisplayName);
            Assert.Contains(Users.List(ServerDatabase.ZoneId, CacheBehavior.Bypass, CacheAccess.Read), x => x.ID == user.ID);

            Assert.Null(Users.Authenticate(ServerDatabase.ZoneId, "jane", Hash("wrong")));
            Assert.True(Users.ChangePassword(user.ID, Hash("new"), Hash("secret")));
            Assert.Equal(user.ID, Users.Reset(ServerDatabase.ZoneId, "jane", Hash("new")));
            Assert.True(Users.Get(user.ID, CacheBehavior.Bypass, CacheAccess.Read).ResetPassword);
            Assert.True(Users.Remove(user.ID));
            Assert.Null(Users.Get(user.ID, CacheBehavior.Bypass, CacheAccess.Read));

            var source = new IdentitySource { Parent = ServerDatabase.ZoneId, Name = "Directory", Type = "ldap", Enabled = true };
            IdentitySources.Add(source);
            source.DisplayName = "Company directory";
            IdentitySources.Modify(source);
            Assert.Equal("Company directory", IdentitySources.Get(source.ID, CacheBehavior.Bypass, CacheAccess.Read).DisplayName);
            Assert.Single(IdentitySources.List(ServerDatabase.ZoneId, CacheBehavior.Bypass, CacheAccess.Read));
            Assert.True(IdentitySources.Remove(source.ID));

            var provider = new IdentityProvider { Parent = ServerDatabase.ZoneId, Name = "OAuth", Type = "oauth2", Enabled = true };
            IdentityProviders.Add(provider);
            Assert.Throws<DalDuplicateException>(() => IdentityProviders.Add(new IdentityProvider { Parent = ServerDatabase.ZoneId, Name = "OAuth", Type = "oauth2" }));
            provider.Enabled = false;
            IdentityProviders.Modify(provider);
            Assert.False(IdentityProviders.List(ServerDatabase.ZoneId, CacheBehavior.Bypass, CacheAccess.Read).Single().Enabled);
            Assert.True(IdentityProviders.Remove(provider.ID));
        }

        [Fact]
        public void Packages_AddGetListModifyRemove()
        {
            var package = new Package { Parent = ServerDatabase.ZoneId, Name = "editor", Type = "msi", Enabled = true, Priority = 5 };
            Packages.Add(package);
            Assert.InRange(package.CreatedAt, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));

            package.DisplayName = "Text editor";
            package.Priority = 7;
            Packages.Modify(package);
            var read = Packages.Get(ServerDatabase.ZoneId, "editor", CacheBehavior.Bypass, CacheAccess.Read);
            Assert.Equal("Text editor", read.DisplayName);
            Assert.Equal(7, read.Priority);
            Assert.Single(Packages.List(ServerDatabase.ZoneId, CacheBehavior.Bypass, CacheAccess.Read));

            Assert.True(Packages.Remove(package.ID));
            Assert.Null(Packages.Get(package.ID, CacheBehavior.Bypass, CacheAccess.Read));
            Assert.Equal(0, Packages.CleanPersonal());
        }

        [Fact]
        public void Contents_GetResolveListModifyClean()
        {
            // Contents.Add's statement is hidden, so the row is written here.
            Guid id = Guid.NewGuid(), parent = Guid.NewGuid();
            var hash = new byte[] { 9, 8, 7 };
            Database.Execute("INSERT INTO [dbo].[Contents] ([ID], [Parent], [Size], [Hash], [Filename], [Modified]) VALUES (@ID, @Parent, 3, @Hash, 'a.bin', DATEADD(HOUR, -2, GETUTCDATE()));" +
                "INSERT INTO [dbo].[ServerMap] ([Content], [Server], [State]) VALUES (@ID, @Server, 1)",
                new SqlParameter("@ID", id), new SqlParameter("@Parent", parent), new SqlParameter("@Hash", hash), new SqlParameter("@Server", ServerDatabase.ServerId));

            Assert.Equal("a.bin", Contents.Get(id, CacheBehavior.Bypass).Filename);
            Assert.Equal(id, Contents.Resolve(parent, hash, 3, CacheBehavior.Bypass).ID);
            Assert.Equal(id, Contents.ListByParent(parent).Single().ID);
            Assert.Equal(id, Contents.ListByServer(ServerDatabase.ServerId, 1).Single().ID);
            Assert.Empty(Contents.ListByServer(ServerDatabase.ServerId, 0));

            Contents.Modify(id, new byte[] { 1 });
            Assert.Null(Contents.Resolve(parent, hash, 3, CacheBehavior.Bypass));
            Assert.True(Contents.Clean());
            Assert.Null(Contents.Get(id, CacheBehavior.Bypass));
        }

        [Fact]
        public void ScheduledTasks_AddGetModifyStartTriggerRemove()
        {
            var task = new ScheduledTask { Parent = ServerDatabase.SystemId, Name = "Clean", Type = "CleanDatabase", Enabled = true, MultiInstance = 1 };
            ScheduledTasks.Add(task);
            Assert.Throws<DalDuplicateException>(() => ScheduledTasks.Add(new ScheduledTask { Parent = ServerDatabase.SystemId, Name = "Clean", Type = "x" }));

            task.NextRun = DateTime.UtcNow.AddMinutes(-1);
            task.Description = "nightly";
            ScheduledTasks.Modify(task);
            var read = ScheduledTasks.List(new[] { ServerDatabase.SystemId }, CacheBehavior.Bypass, CacheAccess.Read).Single();
            Assert.Equal("nightly", read.Description);
            Assert.NotNull(read.NextRun);

            var triggered = ScheduledTasks.Trigger(ServerDatabase.ServerId);
            Assert.Equal(task.ID, triggered.ID);
            Assert.Null(ScheduledTasks.Trigger(ServerDatabase.ServerId));

            var run = ScheduledTasks.Start(task.ID, ServerDatabase.ServerId, "admin", null);
            Assert.Equal(run, ScheduledTasks.Get(task.ID, CacheBehavior.Bypass, CacheAccess.Read).LastRunTask);
            Assert.Equal("CleanDatabase", Database.ExecuteScalar<string>("SELECT [Type] FROM [Tasks] WHERE [ID] = @ID", new SqlParameter("@ID", run.Value)));
            Assert.Null(ScheduledTasks.Start(Guid.NewGuid(), ServerDatabase.ServerId, null, null));

            Assert.True(ScheduledTasks.Remove(task.ID));
            Assert.Empty(ScheduledTasks.List(new[] { ServerDatabase.SystemId }, CacheBehavior.Bypass, CacheAccess.Read));
        }
    }
}
