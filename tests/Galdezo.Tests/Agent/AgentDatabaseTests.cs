using System;
using System.IO;
using System.Linq;
using Galdezo.Agent.DAL;
using Galdezo.Cache;
using Xunit;

namespace Galdezo.Tests.Agent
{
    [Collection("AgentDatabase")]
    public class AgentDatabaseTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "agentdb-" + Guid.NewGuid().ToString("N"));
        private string File => Path.Combine(folder, "agent.db");

        public AgentDatabaseTests() => Directory.CreateDirectory(folder);

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public void EventsAreHandedOutOnceAndComeBackWhenTheUploadFails()
        {
            Database.Initialize(File);
            var zone = Guid.NewGuid();
            var first = new Event { Parent = zone, Type = 1, CreatedAt = DateTime.UtcNow };
            var second = new Event { Parent = zone, Type = 2, CreatedAt = DateTime.UtcNow };
            Events.Add(first);
            Events.Add(second);
            Events.Add(new Event { Parent = Guid.NewGuid(), Type = 3 });

            var fetched = Events.Fetch(zone).Select(e => e.ID).ToList();
            Assert.Equal(new[] { first.ID, second.ID }.OrderBy(i => i), fetched.OrderBy(i => i));
            Assert.Empty(Events.Fetch(zone));

            Events.UpdateSent(fetched, revert: true);
            Assert.Equal(2, Events.Fetch(zone).Count());

            Events.UpdateSent(fetched, revert: false);
            Assert.Null(Events.Get(zone, first.ID, CacheBehavior.Default, CacheAccess.Read));
            Assert.Empty(Events.Fetch(zone));
        }

        [Fact]
        public void ZonesAndPackagesAreReadBackAfterARestart()
        {
            Database.Initialize(File);
            var zone = new Zone { Uri = "https://127.0.0.1/", Device = Guid.NewGuid(), AgentAuthenticated = true };
            Zones.Add(zone);
            var package = new Package { Parent = zone.ID, Name = "Editor", Type = "App", Enabled = true };
            Packages.Add(package);

            Database.Initialize(File);

            var stored = Zones.List(CacheBehavior.Default, CacheAccess.Read).Single();
            Assert.Equal(zone.ID, stored.ID);
            Assert.Equal("https://127.0.0.1/", stored.Uri);
            Assert.Equal(zone.Device, stored.Device);
            Assert.True(stored.AgentAuthenticated);

            Assert.Equal("Editor", Packages.Get(zone.ID, package.ID, CacheBehavior.Default, CacheAccess.Read).Name);
            Assert.Equal(package.ID, Packages.List(zone.ID, CacheBehavior.Default, CacheAccess.Read).Single().ID);
            Assert.True(Packages.Remove(zone.ID, package.ID));
            Assert.Null(Packages.Get(zone.ID, package.ID, CacheBehavior.Default, CacheAccess.Read));
        }
    }
}
