using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Galdezo.Server.Connector;
using Xunit;

namespace Galdezo.Tests.Connector
{
    public class ConnectorTests
    {
        private sealed class Item : Resource
        {
            public Item(string id, string version, string connectorId = null)
                : base(id)
            {
                Name = id;
                Version = new ItemVersion(version, connectorId);
            }

            public override Package Create(ConnectorContext context, IEnumerable<Setting> settings)
                => new Package(ID, Name, "test");
        }

        private sealed class ItemVersion : ResourceVersion
        {
            public ItemVersion(string id, string connectorId) : base(id) => ConnectorId = connectorId;
        }

        private sealed class Source : ConnectorPull
        {
            public readonly List<Resource> Items = new List<Resource>();
            public override FeatureFlags Features => FeatureFlags.IsPull;
            public override Type ConfigType => typeof(object);
            public override void Initialize(object config) { }
            public override Resource Get(ConnectorContext context, string id) => Items.FirstOrDefault(i => i.ID == id);
            public override ResultSet List(ConnectorContext context, int skip, int top, QueryFilters filters, IEnumerable<string> search, IList<QuerySort> sorting)
                => new ResultSet(Items);
        }

        private static PackageSync Known(string resource, string version, string connectorId = null)
            => new PackageSync(Guid.NewGuid(), resource, new PackageSyncVersion(version, connectorId, DateTime.UtcNow));

        [Fact]
        public void Updates_CompareKnownPackagesWithTheListedResources()
        {
            var source = new Source();
            source.Items.Add(new Item("same", "1"));
            source.Items.Add(new Item("newer", "2"));
            source.Items.Add(new Item("other-connector", "1", "b"));
            source.Items.Add(new Item("fresh", "1"));
            var known = new[] { Known("same", "1"), Known("newer", "1"), Known("other-connector", "1", "a"), Known("gone", "1") };

            var all = source.Updates(null, known, SynchronizeFlags.Updated | SynchronizeFlags.Unchanged | SynchronizeFlags.Removed | SynchronizeFlags.New)
                .ToDictionary(s => s.Resource?.ID ?? "gone", s => s);

            Assert.Equal(ResourceSyncType.Unchanged, all["same"].Type);
            Assert.Equal(ResourceSyncType.Updated, all["newer"].Type);
            Assert.Equal(ResourceSyncType.Updated, all["other-connector"].Type);
            Assert.Equal(ResourceSyncType.Removed, all["gone"].Type);
            Assert.Equal(ResourceSyncType.New, all["fresh"].Type);
            Assert.Equal(Guid.Empty, all["fresh"].PackageID);
            Assert.Equal(known[1].ID, all["newer"].PackageID);

            var updated = source.Updates(null, known, SynchronizeFlags.Updated).Select(s => s.Resource.ID);
            Assert.Equal(new[] { "newer", "other-connector" }, updated.OrderBy(i => i));
        }

        [Fact]
        public void Create_MakesThePackageFromTheResource()
        {
            var source = new Source();
            source.Items.Add(new Item("app", "1"));

            Assert.Equal("app", source.Create(null, "app", new Setting[0]).ID);
            Assert.Null(source.Create(null, "missing", new Setting[0]));
        }

        [Fact]
        public void CreateVersion_HashesAllInputsTogether()
        {
            var source = new Source();
            var text = new string('x', 100);
            var expected = string.Concat(SHA256.HashData(Encoding.UTF8.GetBytes(text + "b")).Select(b => b.ToString("x2")));

            Assert.Equal(expected, source.CreateVersion(text, "b"));
            Assert.NotEqual(source.CreateVersion(text, "b"), source.CreateVersion(text, "c"));
        }

        private sealed class Row
        {
            public string Name { get; set; }
            public int Rank { get; set; }
        }

        [Fact]
        public void QueryView_FiltersSortsAndPages()
        {
            var view = new QueryView<Row>(null)
            {
                Filters = new QueryFilters
                {
                    Logic = QueryFilterLogic.And,
                    Filters = new QueryFilterBase[]
                    {
                        new QueryFilter { Property = "Name", Operator = QueryFilterOperator.Contains, Value = "[app]" },
                        new QueryFilter { Property = "Rank", Operator = QueryFilterOperator.NotEqual, Value = "[0]" }
                    }
                },
                Sorting = new[] { new QuerySort("Rank", QuerySortDirection.Descending) },
                Skip = 1,
                Take = 2
            };

            foreach (var row in new[] { ("App one", 1), ("tool", 5), ("app two", 3), ("Apple", 2), ("app zero", 0) })
                view.Add(new Row { Name = row.Item1, Rank = row.Item2 });

            Assert.Equal(3, view.TotalCount);
            Assert.Equal(new[] { "Apple", "App one" }, view.Select(r => r.Name));
        }

        [Fact]
        public void SyncReport_KeepsTheHighestSeverity()
        {
            var report = new SyncReport { Severity = SyncSeverity.Info };
            report.AddDetails(EntityType.Package, SyncSeverity.Warning, "first");
            report.AddDetails(EntityType.Package, SyncSeverity.Success, "second", new InvalidOperationException("boom"));
            Assert.Equal(SyncSeverity.Warning, report.Severity);

            var remote = new SyncReport();
            remote.AddDetails(EntityType.Connector, SyncSeverity.Error, "failed", "details");
            report.AddReportDetails(remote);

            Assert.Equal(SyncSeverity.Error, report.Severity);
            Assert.Equal(new[] { null, "boom", "details" }, report.Details.Select(d => d.Details));
        }
    }
}
