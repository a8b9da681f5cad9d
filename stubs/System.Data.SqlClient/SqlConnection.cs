// Stand-in for System.Data.SqlClient.SqlConnection and SqlTransaction. There is no SQL Server
// here: a connection opens a SQLite file through Microsoft.Data.Sqlite. The file is the
// connection string's AttachDbFilename, else "<Initial Catalog>.db"; a relative path is taken
// from the program's own directory (|DataDirectory| is that directory too). Every open
// registers the T-SQL functions SQLite lacks, turns foreign keys on, attaches one file per
// schema made with CREATE SCHEMA ("<file>.<schema>"), loads the stored procedures, functions
// and views (see TSqlBatch) and makes the triggers of rowversion columns and change tracking
// (see TSqlTracking). The keyword "Initial Scripts" names T-SQL script files (comma-separated,
// relative to the program's directory) that are run in that order when the database is new
// (no file, or a file without tables; its folder is made): the server's schema and first-run rows.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        private SqliteConnection inner;

        public string ConnectionString { get; }

        internal SqliteConnection Inner => inner ?? throw new InvalidOperationException("The connection is not open.");

        internal SqlTransaction Transaction;

        /// <summary>Stored procedures and functions by name (CREATE PROCEDURE/FUNCTION).</summary>
        internal readonly Dictionary<string, TSqlRoutine> Routines = new Dictionary<string, TSqlRoutine>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Table types by name (CREATE TYPE ... AS TABLE), for empty table-valued parameters.</summary>
        internal readonly Dictionary<string, string[]> TableTypes = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Tables with a rowversion column or change tracking, by name (see TSqlTracking).</summary>
        internal readonly Dictionary<string, TSqlTable> Tables = new Dictionary<string, TSqlTable>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Held while a new database gets its initial scripts; the files known to have them.</summary>
        private static readonly object Initializing = new object();
        private static readonly ConcurrentDictionary<string, bool> Initialized = new ConcurrentDictionary<string, bool>();

        /// <summary>SQLite has no sign-in: the credential is not used.</summary>
        public SqlConnection(string connectionString, SqlCredential credential)
        {
            ConnectionString = connectionString;
        }

        public ConnectionState State => inner == null ? ConnectionState.Closed : ConnectionState.Open;

        internal string File => DatabaseFile(ConnectionString);

        internal static string DatabaseFile(string connectionString)
        {
            var builder = new SqlConnectionStringBuilder(connectionString ?? "");
            var file = builder.AttachDBFilename;
            if (string.IsNullOrEmpty(file))
            {
                var catalog = string.IsNullOrEmpty(builder.InitialCatalog) ? "master" : builder.InitialCatalog;
                file = catalog.IndexOfAny(new[] { '/', '\\' }) >= 0 || catalog.EndsWith(".db", StringComparison.OrdinalIgnoreCase) ? catalog : catalog + ".db";
            }
            return FullPath(file);
        }

        private static string FullPath(string file) =>
            Path.GetFullPath(file.Trim().Replace("|DataDirectory|", AppContext.BaseDirectory.TrimEnd('/', '\\') + Path.DirectorySeparatorChar), AppContext.BaseDirectory);

        public void Open()
        {
            if (inner != null)
                throw new InvalidOperationException("The connection was not closed.");
            if (string.IsNullOrEmpty(ConnectionString))
                throw new InvalidOperationException("The ConnectionString property has not been initialized.");

            var scripts = new SqlConnectionStringBuilder(ConnectionString).InitialScripts;
            if (scripts.Length == 0 || Initialized.ContainsKey(File))
            {
                Open(null);
                return;
            }
            lock (Initializing)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File));
                Open(scripts);
                Initialized[File] = true;
            }
        }

        private void Open(string[] scripts)
        {
            var file = File;
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false, DefaultTimeout = 30 }.ToString());
            try
            {
                connection.Open();
                if (scripts != null && Read(connection, "SELECT COUNT(*) FROM sqlite_master")[0][0] is long count && count > 0)
                    scripts = null;
                TSqlFunctions.Register(connection);
                Run(connection, "PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL; " + TSqlBatch.CatalogSchema);
                foreach (var schema in Read(connection, "SELECT [Name] FROM [__Schemas]"))
                    Attach(connection, file, (string)schema[0]);
                foreach (var row in Read(connection, "SELECT [Name], [Kind], [Parameters], [Body] FROM [__Routines]"))
                    Routines[(string)row[0]] = new TSqlRoutine((string)row[0], (string)row[1], (string)row[2], (string)row[3]);
                foreach (var row in Read(connection, "SELECT [Name], [Columns] FROM [__Types]"))
                    TableTypes[(string)row[0]] = ((string)row[1]).Split(',');
                foreach (var row in Read(connection, "SELECT [Name], [Schema], [Table], [Rowversion], [Keys], [MinValid] FROM [__Tables]"))
                    Tables[(string)row[0]] = new TSqlTable { Name = (string)row[0], Schema = (string)row[1], Table = (string)row[2], Rowversion = row[3] as string, Keys = (row[4] as string)?.Split(','), MinValid = row[5] as long? };
                if (Tables.Count > 0)
                    Run(connection, string.Concat(Tables.Values.Select(t => t.Triggers())));
            }
            catch (SqliteException ex)
            {
                connection.Dispose();
                throw SqlException.From(ex);
            }
            inner = connection;
            try
            {
                foreach (var script in scripts ?? Array.Empty<string>())
                    new TSqlBatch(this, null, 0, Array.Empty<SqlParameter>()).Run(System.IO.File.ReadAllText(FullPath(script)));
            }
            catch (Exception ex)
            {
                Close();
                throw ex is SqliteException e ? SqlException.From(e) : ex;
            }
        }

        internal static void Attach(SqliteConnection connection, string file, string schema)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "ATTACH DATABASE @file AS [" + schema.Replace("]", "]]") + "]; PRAGMA [" + schema.Replace("]", "]]") + "].journal_mode = WAL;";
            command.Parameters.AddWithValue("@file", file + "." + schema);
            command.ExecuteNonQuery();
        }

        private static void Run(SqliteConnection connection, string sql)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        private static List<object[]> Read(SqliteConnection connection, string sql)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            return Rows(command);
        }

        internal static List<object[]> Rows(SqliteCommand command)
        {
            var rows = new List<object[]>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }

        public SqlTransaction BeginTransaction(IsolationLevel iso)
        {
            if (Transaction != null)
                throw new InvalidOperationException("SqlConnection does not support parallel transactions.");
            // SQLite has one writer at a time: the transaction takes the write lock at once
            // (BEGIN IMMEDIATE), so two transactions wait for each other instead of failing
            // when both try to write.
            return Transaction = new SqlTransaction(this, Inner.BeginTransaction(IsolationLevel.Serializable, deferred: false));
        }

        public void Close()
        {
            Transaction?.Dispose();
            inner?.Dispose();
            inner = null;
        }

        public void Dispose() => Close();
    }

    public sealed class SqlTransaction : IDisposable
    {
        private SqliteTransaction inner;

        private SqlConnection connection;

        internal SqliteTransaction Inner => inner;

        internal SqlTransaction(SqlConnection connection, SqliteTransaction inner)
        {
            this.connection = connection;
            this.inner = inner;
        }

        private SqliteTransaction Active => inner ?? throw new InvalidOperationException("This SqlTransaction has completed; it is no longer usable.");

        public void Commit()
        {
            try { Active.Commit(); }
            catch (SqliteException ex) { throw SqlException.From(ex); }
            Done();
        }

        public void Rollback()
        {
            Active.Rollback();
            Done();
        }

        private void Done()
        {
            inner.Dispose();
            inner = null;
            if (connection != null)
                connection.Transaction = null;
            connection = null;
        }

        public void Dispose()
        {
            // As in SqlClient, disposing a transaction that was not committed rolls it back.
            if (inner != null)
                Rollback();
        }
    }
}
