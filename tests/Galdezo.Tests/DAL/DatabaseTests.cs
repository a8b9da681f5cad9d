using System;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using Galdezo.DAL;
using Xunit;

namespace Galdezo.Tests.DAL
{
    /// <summary>Tests that set the process-wide Database.Connection run alone.</summary>
    [CollectionDefinition("Database", DisableParallelization = true)]
    public sealed class DatabaseCollection
    {
    }

    /// <summary>
    /// Galdezo.DAL through the SQL Server stand-in (stubs/System.Data.SqlClient) on a temporary file.
    /// </summary>
    [Collection("Database")]
    public sealed class DatabaseTests : IDisposable
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), "galdezo-dal-" + Guid.NewGuid().ToString("N") + ".db");

        public DatabaseTests()
        {
            Database.Connection = "Data Source=127.0.0.1;Initial Catalog=Galdezo;AttachDbFilename=" + file;
            Database.Execute("CREATE TABLE [dbo].[Item] ([ID] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, [Name] NVARCHAR(50) NOT NULL, [CreatedAt] DATETIME2 NOT NULL DEFAULT GETUTCDATE())");
        }

        public void Dispose()
        {
            foreach (var path in Directory.GetFiles(Path.GetDirectoryName(file), Path.GetFileName(file) + "*"))
                File.Delete(path);
        }

        private static int Count() => Database.ExecuteScalar<int>("SELECT COUNT(*) FROM [Item] WITH (NOLOCK)");

        [Fact]
        public void QueryWithParametersReadsTheRowBack()
        {
            var id = SequentialGuid.NewGuid();
            Assert.Equal(1, Database.Execute("INSERT INTO [dbo].[Item] ([ID], [Name]) VALUES (@ID, @Name)", new SqlParameter("@ID", id), new SqlParameter("Name", "first")));

            using (var reader = Database.Query("SELECT TOP 1 [ID], [Name], [CreatedAt] FROM [Item] WHERE [Name] = @Name", QueryHint.SingleRow, new SqlParameter("@Name", "first")))
            {
                Assert.True(reader.Read());
                Assert.Equal(id, reader.GetGuid(0));
                Assert.Equal("first", reader.GetString(1));
                Assert.InRange(reader.GetDateTimeUtc(2), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
                Assert.False(reader.Read());
            }
        }

        [Fact]
        public void TransactionNotCommittedIsRolledBack()
        {
            using (var transaction = Database.BeginTransaction())
            {
                Database.Execute("INSERT INTO [Item] ([ID], [Name]) VALUES (@ID, 'gone')", new SqlParameter("@ID", Guid.NewGuid()));
                Assert.Same(transaction, Database.BeginTransaction());
                Assert.Equal(1, Database.ExecuteScalar<int>("SELECT COUNT(*) FROM [Item]"));
            }

            Assert.Null(Database.Default.Transaction);
            Assert.Equal(0, Count());
        }

        [Fact]
        public void DuplicateKeyRaisesDalDuplicateException()
        {
            var id = Guid.NewGuid();
            Database.Execute("INSERT INTO [Item] ([ID], [Name]) VALUES (@ID, 'one')", new SqlParameter("@ID", id));

            Assert.Throws<DalDuplicateException>(() => Database.Execute("INSERT INTO [Item] ([ID], [Name]) VALUES (@ID, 'two')", new SqlParameter("@ID", id)));
            Assert.Equal(1, Count());
        }

        [Fact]
        public void UnknownTableRaisesDalUnexpectedExceptionWithItsOwnCode()
        {
            var ex = Assert.Throws<DalUnexpectedException>(() => Database.Execute("INSERT INTO [Missing] ([ID]) VALUES (1)"));
            Assert.Equal(nameof(DalUnexpectedException), ex.Code);
            Assert.DoesNotContain(nameof(DalDuplicateException), ex.Message);
        }

        [Fact]
        public void FormatArrayWritesDoublesWithAPointUnderACommaCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal("1.5,2.25", QueryBuilder.FormatArray(1.5, 2.25));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void BatchReturnsTwoResultSets()
        {
            var id = Guid.NewGuid();
            using (var reader = Database.Query("INSERT INTO [Item] ([ID], [Name]) VALUES (@ID, 'batch'); SELECT GETUTCDATE() AS [Now]; SELECT [ID], [Name] FROM [Item] WHERE [ID] = @ID", new SqlParameter("@ID", id)))
            {
                Assert.True(reader.Read());
                Assert.Equal(DateTimeKind.Utc, reader.GetDateTimeUtc(0).Kind);
                Assert.True(reader.NextResult());
                Assert.True(reader.Read());
                Assert.Equal(id, reader.GetGuid(0));
                Assert.Equal("batch", reader.GetString(1));
                Assert.False(reader.NextResult());
            }
        }
    }
}
