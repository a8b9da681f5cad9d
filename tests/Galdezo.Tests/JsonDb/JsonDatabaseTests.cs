using System;
using System.IO;
using System.Linq;
using Galdezo.Json.Db;
using Xunit;

namespace Galdezo.Tests.JsonDb
{
    public class JsonDatabaseTests : IDisposable
    {
        public class Item
        {
            public string Name { get; set; }
            public int Count { get; set; }
            public long Version { get; set; }
        }

        private readonly string folder = Path.Combine(Path.GetTempPath(), "jsondb-" + Guid.NewGuid().ToString("N"));
        private string File => Path.Combine(folder, "data", "store.db");

        public void Dispose() => Directory.Delete(folder, true);

        private JsonCollection<Item> Open(out JsonDatabase db, bool compress = true)
        {
            db = new JsonDatabase(File, compress);
            db.Start();
            var items = db.Get<Item>("items");
            items.RowVersion("Version");
            items.EnsureIndex(JsonCollectionIndex.Create("idx_name", true, JsonCollectionIndexType.Unique, "Name"));
            items.EnsureIndex(JsonCollectionIndex.Create("idx_count", true, JsonCollectionIndexType.Hash, "Name", "Count"));
            return items;
        }

        [Fact]
        public void ChangesArePersistedInTheJournalAndReadBackWhenReopened()
        {
            var items = Open(out _);
            Assert.True(items.Insert(new Item { Name = "a", Count = 1 }));
            Assert.True(items.Insert(new Item { Name = "b", Count = 2 }));
            Assert.True(items.Insert(new Item { Name = "c", Count = 3 }));
            Assert.False(items.Insert(new Item { Name = "a", Count = 9 }));   // unique index refuses
            Assert.Equal(1, items.Update(new Item { Name = "b", Count = 20 }, JsonQuery.Equal("Name", "b")));
            Assert.Equal(1, items.Remove(JsonQuery.Equal("Name", "c")));
            Assert.True(System.IO.File.Exists(File + ".log"));

            var reopened = Open(out _);
            var all = reopened.Query().OrderBy(i => i.Name).ToList();
            Assert.Equal(new[] { "a", "b" }, all.Select(i => i.Name));
            Assert.Equal(20, reopened.FirstOrDefault(JsonQuery.Equal("Name", "b")).Count);
            Assert.Equal(new[] { "a" }, reopened.Query(JsonQuery.Or(JsonQuery.Equal("Count", 1), JsonQuery.Equal("Count", 7))).Select(i => i.Name));
            Assert.Equal(new[] { "b" }, reopened.Query(JsonQuery.NotContains("Name", "a", "c")).Select(i => i.Name));

            // The row version goes on from the highest one given before the restart.
            var highest = all.Max(i => i.Version);
            reopened.Insert(new Item { Name = "d" });
            Assert.True(reopened.FirstOrDefault(JsonQuery.Equal("Name", "d")).Version > highest);
        }

        [Fact]
        public void FailedStartKeepsTheCommittedTransactionsOfTheJournal()
        {
            var items = Open(out var db);
            items.Insert(new Item { Name = "a" });

            Assert.Throws<SystemException>(() => db.Start());   // started already
            Assert.Equal(new[] { "a" }, Open(out _).Query().Select(i => i.Name));
        }

        [Fact]
        public void RolledBackTransactionLeavesNothingBehind()
        {
            var items = Open(out var db);
            items.Insert(new Item { Name = "kept" });

            using (var tx = db.BeginTransaction(false))
            {
                items.Insert(new Item { Name = "dropped" });
                items.Remove(JsonQuery.Equal("Name", "kept"));
                Assert.Equal(new[] { "dropped" }, items.Query().Select(i => i.Name));
                tx.Rollback();
            }
            Assert.Equal(new[] { "kept" }, items.Query().Select(i => i.Name));

            using (var tx = db.BeginTransaction(false))
            {
                items.Insert(new Item { Name = "disposed" });
            }   // disposed without commit: rolled back

            using (db.BeginTransaction())
            {
                items.Insert(new Item { Name = "committed" });
            }   // auto-commit

            Assert.Equal(new[] { "committed", "kept" }, Open(out _).Query().Select(i => i.Name).OrderBy(n => n));
        }

        [Fact]
        public void TruncateJournalMovesTheDataIntoTheDatabaseFile()
        {
            var items = Open(out var db, compress: false);
            string created = null;
            db.FileCreated += (sender, e) => created = e.Path;
            items.Insert(new Item { Name = "x" });
            items.Insert(new Item { Name = "y" });

            db.TruncateJournal();
            Assert.Equal(File, created);
            Assert.Equal(0, new FileInfo(File + ".log").Length);
            Assert.Contains("\"x\"", System.IO.File.ReadAllText(File));

            items.Truncate();
            Assert.Equal(0, items.Count);
            Assert.Equal(0, Open(out _, compress: false).Count);
        }
    }
}
