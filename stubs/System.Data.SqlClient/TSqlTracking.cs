// Part of the SQL Server stand-in: rowversion columns and change tracking on SQLite.
// - rowversion/timestamp: each insert and update of a row gives its rowversion column the next
//   value of the database-wide counter [__Versions] 'DBTS' (@@DBTS reads it); readers get it as
//   8 big-endian bytes (TSqlFunctions.ToBytes).
// - Change tracking: ALTER DATABASE ... SET CHANGE_TRACKING = ON starts the counter
//   'CHANGE_TRACKING' (CHANGE_TRACKING_CURRENT_VERSION()); ALTER TABLE t ENABLE CHANGE_TRACKING
//   makes the log [__ct_t] that keeps, per primary key, the version of its last change, the
//   version it was inserted at and whether it was deleted. CHANGETABLE(CHANGES t, @v) reads the
//   keys changed after @v from it; CHANGE_TRACKING_MIN_VALID_VERSION is the version the table's
//   tracking began at (the log is never cleaned up).
// Both are kept by TEMP triggers, which SQLite lets reach every attached schema file; they are
// made on each connection from the table list [__Tables] (Name, Schema, Table, Rowversion, Keys,
// MinValid).
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    internal sealed class TSqlTable
    {
        internal string Name, Schema, Table, Rowversion;
        /// <summary>The primary key columns when change tracking is on, else null.</summary>
        internal string[] Keys;
        internal long? MinValid;

        internal static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";

        internal string Log => Quote("__ct_" + Name);

        private string Q => Quote(Schema) + "." + Quote(Table);

        /// <summary>The TEMP triggers that keep the rowversion column and the change log.</summary>
        internal string Triggers()
        {
            var sql = string.Concat(new[] { "insert", "update", "delete" }.Select(e => "DROP TRIGGER IF EXISTS temp." + Quote("__" + e + " " + Name) + ";"));
            var version = Rowversion == null ? "" :
                "INSERT INTO [__Versions] ([Name], [Value]) VALUES ('DBTS', 1) ON CONFLICT ([Name]) DO UPDATE SET [Value] = [Value] + 1;" +
                "UPDATE " + Quote(Table) + " SET " + Quote(Rowversion) + " = (SELECT [Value] FROM [__Versions] WHERE [Name] = 'DBTS') WHERE rowid = NEW.rowid;";
            if (Rowversion != null || Keys != null)
                sql += "CREATE TEMP TRIGGER " + Quote("__insert " + Name) + " AFTER INSERT ON " + Q + " BEGIN " + version + Change("NEW", "I") + " END;" +
                    "CREATE TEMP TRIGGER " + Quote("__update " + Name) + " AFTER UPDATE ON " + Q + (Rowversion == null ? "" : " WHEN NEW." + Quote(Rowversion) + " IS OLD." + Quote(Rowversion)) +
                    " BEGIN " + version + Change("NEW", "U") + " END;";
            if (Keys != null)
                sql += "CREATE TEMP TRIGGER " + Quote("__delete " + Name) + " AFTER DELETE ON " + Q + " BEGIN " + Change("OLD", "D") + " END;";
            return sql;
        }

        /// <summary>Counts the change and logs it as the key's last change.</summary>
        private string Change(string row, string operation)
        {
            if (Keys == null) return "";
            var keys = string.Join(", ", Keys.Select(Quote));
            return "UPDATE [__Versions] SET [Value] = [Value] + 1 WHERE [Name] = 'CHANGE_TRACKING';" +
                "INSERT INTO " + Log + " (" + keys + ", [SYS_CHANGE_VERSION], [SYS_CHANGE_CREATION_VERSION], [SYS_CHANGE_OPERATION]) SELECT " +
                string.Join(", ", Keys.Select(k => row + "." + Quote(k))) + ", [Value], " + (operation == "I" ? "[Value]" : "NULL") + ", '" + operation + "'" +
                " FROM [__Versions] WHERE [Name] = 'CHANGE_TRACKING' ON CONFLICT (" + keys + ") DO UPDATE SET [SYS_CHANGE_VERSION] = excluded.[SYS_CHANGE_VERSION]," +
                " [SYS_CHANGE_OPERATION] = excluded.[SYS_CHANGE_OPERATION]" + (operation == "I" ? ", [SYS_CHANGE_CREATION_VERSION] = excluded.[SYS_CHANGE_CREATION_VERSION]" : "") + ";";
        }

        /// <summary>CHANGETABLE(CHANGES table, version): the keys changed after the version, with their last change.</summary>
        internal List<Tok> Changes(List<Tok> version)
        {
            var v = new List<Tok> { new Tok(TokKind.Word, "IFNULL"), new Tok(TokKind.Punct, "(") };
            v.AddRange(version);
            v.AddRange(TSqlBatch.Tokenize(", -1 )"));
            var keys = string.Join(", ", Keys.Select(Quote));
            var toks = TSqlBatch.Tokenize("( SELECT " + keys + ", [SYS_CHANGE_VERSION], [SYS_CHANGE_CREATION_VERSION], CASE WHEN [SYS_CHANGE_OPERATION] = 'D' THEN 'D' WHEN [SYS_CHANGE_CREATION_VERSION] >");
            toks.AddRange(v);
            toks.AddRange(TSqlBatch.Tokenize("THEN 'I' ELSE 'U' END AS [SYS_CHANGE_OPERATION], NULL AS [SYS_CHANGE_COLUMNS], NULL AS [SYS_CHANGE_CONTEXT] FROM main." + Log + " WHERE [SYS_CHANGE_VERSION] >"));
            toks.AddRange(v);
            toks.Add(new Tok(TokKind.Punct, ")"));
            return toks;
        }
    }

    internal sealed partial class TSqlBatch
    {
        private const string CurrentVersion = "(SELECT [Value] FROM main.[__Versions] WHERE [Name] = 'CHANGE_TRACKING')";

        /// <summary>The schema file and name of a table named by a chain ([dbo].[t], [s].[t], t).</summary>
        private static TSqlTable TableOf(List<Tok> chain)
        {
            var name = RoutineName(chain);
            var parts = chain.Where(x => x.IsIdent).Select(x => x.Kind == TokKind.QIdent ? x.Text.Substring(1, x.Text.Length - 2).Replace("]]", "]") : x.Text).ToList();
            var schema = parts.Count > 1 && !parts[parts.Count - 2].Equals("dbo", StringComparison.OrdinalIgnoreCase) ? parts[parts.Count - 2] : "main";
            return new TSqlTable { Name = name, Schema = schema, Table = parts[parts.Count - 1] };
        }

        /// <summary>CREATE TABLE (after SQLite made it), DROP TABLE, ALTER TABLE ... ENABLE CHANGE_TRACKING, ALTER DATABASE ... SET.</summary>
        private bool Tracking(List<Tok> toks, bool done)
        {
            var verb = toks[0].Name;
            if (verb == "ALTER" && toks.Count > 1 && toks[1].Is("DATABASE"))
            {
                // SQLite has no database options; CHANGE_TRACKING = ON/OFF starts or ends the counter.
                var at = toks.FindIndex(x => x.Is("CHANGE_TRACKING"));
                if (at > 0 && at + 2 < toks.Count && toks[at + 1].IsP("="))
                    Write(toks[at + 2].Is("ON") ? "INSERT OR IGNORE INTO [__Versions] ([Name], [Value]) VALUES ('CHANGE_TRACKING', 0)" : "DELETE FROM [__Versions] WHERE [Name] = 'CHANGE_TRACKING'");
                return true;
            }
            if (toks.Count < 3 || !toks[1].Is("TABLE")) return false;
            var i = 2;
            if (i + 2 < toks.Count && toks[i].Is("IF")) i += toks[i + 1].Is("NOT") ? 3 : 2;
            var end = ChainEnd(toks, i);
            if (end == i) return false;
            var table = TableOf(toks.GetRange(i, end - i));
            connection.Tables.TryGetValue(table.Name, out var known);

            if (verb == "DROP")
            {
                if (!done || known == null) return false;
                Write("DELETE FROM [__Tables] WHERE [Name] = @name; DROP TABLE IF EXISTS main." + known.Log, ("@name", known.Name));
                connection.Tables.Remove(known.Name);
                return false;
            }
            var enable = verb == "ALTER" && end + 1 < toks.Count && toks[end].Is("ENABLE") && toks[end + 1].Is("CHANGE_TRACKING");
            if (!(verb == "CREATE" && done) && !enable) return false;

            var columns = Read("SELECT [name], [type], [pk] FROM pragma_table_info(@table, @schema) ORDER BY [pk]", ("@table", table.Table), ("@schema", table.Schema));
            if (columns.Count == 0)
                throw new SqlException(208, "Invalid object name '" + table.Name + "'.");
            table = known ?? table;
            table.Rowversion = columns.Where(c => TSqlFunctions.BaseType((string)c[1]) is "ROWVERSION" or "TIMESTAMP").Select(c => (string)c[0]).FirstOrDefault();
            if (enable)
            {
                var keys = columns.Where(c => (long)c[2] > 0).ToList();
                var current = Read("SELECT [Value] FROM [__Versions] WHERE [Name] = 'CHANGE_TRACKING'");
                if (current.Count == 0 || keys.Count == 0)
                    throw new SqlException(4997, "Cannot enable change tracking on table '" + table.Name + "': " + (keys.Count == 0 ? "it has no primary key." : "change tracking is not enabled on the database."));
                table.Keys = keys.Select(c => (string)c[0]).ToArray();
                table.MinValid ??= (long)current[0][0];
                Write("CREATE TABLE IF NOT EXISTS main." + table.Log + " (" + string.Concat(keys.Select(c => TSqlTable.Quote((string)c[0]) + " " + c[1] + ", ")) +
                    "[SYS_CHANGE_VERSION] BIGINT NOT NULL, [SYS_CHANGE_CREATION_VERSION] BIGINT, [SYS_CHANGE_OPERATION] NCHAR(1) NOT NULL, PRIMARY KEY (" + string.Join(", ", table.Keys.Select(TSqlTable.Quote)) + "))");
            }
            if (table.Rowversion == null && table.Keys == null) return enable;
            Write("INSERT OR REPLACE INTO [__Tables] ([Name], [Schema], [Table], [Rowversion], [Keys], [MinValid]) VALUES (@name, @schema, @table, @rowversion, @keys, @min)",
                ("@name", table.Name), ("@schema", table.Schema), ("@table", table.Table), ("@rowversion", (object)table.Rowversion ?? DBNull.Value),
                ("@keys", table.Keys == null ? DBNull.Value : string.Join(",", table.Keys)), ("@min", (object)table.MinValid ?? DBNull.Value));
            Write(table.Triggers());
            connection.Tables[table.Name] = table;
            return enable;
        }

        /// <summary>CHANGETABLE, CHANGE_TRACKING_CURRENT_VERSION(), CHANGE_TRACKING_MIN_VALID_VERSION(OBJECT_ID('t')) at t[i].</summary>
        private bool ChangeTracking(List<Tok> t, int i)
        {
            var x = t[i];
            if (x.IsIdent && x.Name == "CHANGETABLE" && i + 3 < t.Count && t[i + 2].Is("CHANGES"))
            {
                var close = Close(t, i + 1);
                var args = SplitCommas(t, i + 3, close);
                if (args.Count != 2 || !connection.Tables.TryGetValue(RoutineName(args[0]), out var table) || table.Keys == null)
                    throw new SqlException(22105, "Change tracking is not enabled on table '" + RoutineName(args[0]) + "'.");
                t.RemoveRange(i, close - i + 1);
                t.InsertRange(i, table.Changes(args[1]));
                return true;
            }
            if (x.Is("CHANGE_TRACKING_CURRENT_VERSION") && i + 2 < t.Count && t[i + 2].IsP(")"))
            {
                t.RemoveRange(i, 3);
                t.Insert(i, new Tok(TokKind.Raw, CurrentVersion));
                return true;
            }
            if (x.Is("CHANGE_TRACKING_MIN_VALID_VERSION") && i + 5 < t.Count && t[i + 2].Is("OBJECT_ID") && t[i + 4].Kind == TokKind.Str && t[i + 5].IsP(")"))
            {
                var name = RoutineName(Tokenize(t[i + 4].Text));
                t.RemoveRange(i, Close(t, i + 1) - i + 1);
                t.Insert(i, new Tok(TokKind.Raw, "(SELECT [MinValid] FROM main.[__Tables] WHERE [Name] = '" + name.Replace("'", "''") + "' AND [Keys] IS NOT NULL)"));
                return true;
            }
            return false;
        }

        private List<object[]> Read(string sql, params (string Name, object Value)[] parameters)
        {
            using var command = connection.Inner.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            foreach (var (n, v) in parameters)
                command.Parameters.AddWithValue(n, v);
            return SqlConnection.Rows(command);
        }
    }
}
