// Part of the SQL Server stand-in: runs a T-SQL batch on SQLite. The batch is split into
// statements; variables (DECLARE/SET/SELECT @v =), IF/ELSE, WHILE, BEGIN/END, RETURN, RAISERROR,
// THROW and EXEC run here, every other statement is handed to SQLite after the dialect bits it
// lacks are rewritten:
//   [dbo]. dropped; other schemas are attached files (CREATE SCHEMA); table hints WITH (NOLOCK ...)
//   and OPTION (...) dropped; TOP n -> LIMIT n; OUTPUT inserted./deleted. -> RETURNING;
//   DELETE [TOP (n)] t FROM <joins> -> DELETE ... WHERE rowid IN (SELECT ...); N'..' -> '..';
//   0x.. -> X'..'; ISNULL -> IFNULL; SCOPE_IDENTITY()/@@IDENTITY -> last_insert_rowid();
//   @@ROWCOUNT; DATEADD/DATEDIFF/CONVERT get their first argument as text (see TSqlFunctions);
//   (MAX) sizes, IDENTITY(1,1), [NON]CLUSTERED, ON [PRIMARY] and DEFAULT f() in CREATE TABLE;
//   a table-valued parameter used as a table (FROM/JOIN/IN @p) -> json_each over its rows;
//   @@DBTS, CHANGETABLE(CHANGES ...) and the CHANGE_TRACKING_* functions (see TSqlTracking).
// Stored procedures and functions: CREATE [OR ALTER] PROCEDURE/FUNCTION keeps the routine's
// parameters and body in the table [__Routines] (Name, Kind P/TF/SF, Parameters, Body) of the
// database file; EXEC (or a batch that starts with a procedure's name) runs the body with its
// own variables; an inline table function (RETURNS TABLE AS RETURN SELECT ...) or a scalar
// function (RETURNS type AS BEGIN RETURN expr END) is put in place of its call, a view (kept
// as Kind V, since a view in an attached schema file could not read the other files) in place
// of its name after FROM/JOIN. CREATE SCHEMA
// names go to [__Schemas], CREATE TYPE ... AS TABLE columns to [__Types]. Lines holding only GO
// split a script into batches.
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.Server;

namespace System.Data.SqlClient
{
    internal enum TokKind { Word, QIdent, Str, Num, Hex, Param, Var, Punct, Raw }

    internal sealed class Tok
    {
        internal readonly TokKind Kind;
        internal readonly string Text;

        internal Tok(TokKind kind, string text)
        {
            Kind = kind;
            Text = text;
        }

        /// <summary>Identifier without its quotes, or the word; upper case.</summary>
        internal string Name => Kind == TokKind.QIdent ? Text.Substring(1, Text.Length - 2).ToUpperInvariant() : Text.ToUpperInvariant();

        internal bool Is(string word) => Kind == TokKind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);

        internal bool IsP(string punct) => Kind == TokKind.Punct && Text == punct;

        internal bool IsIdent => Kind == TokKind.Word || Kind == TokKind.QIdent;

        internal string Emit() => Kind switch
        {
            TokKind.Str => "'" + Text.Replace("'", "''") + "'",
            TokKind.Hex => "X'" + (Text.Length % 2 == 1 ? "0" : "") + Text + "'",
            _ => Text,
        };

        public override string ToString() => Emit();
    }

    internal sealed class TSqlRoutine
    {
        internal readonly string Name;
        internal readonly string Kind;
        internal readonly List<(string Name, string Type, string Default, bool Output)> Parameters = new();
        internal readonly string Body;
        /// <summary>A scalar function's RETURNS type (kept in Kind as "SF:type").</summary>
        internal readonly string ReturnType;
        private List<Tok> bodyTokens;

        internal TSqlRoutine(string name, string kind, string parameters, string body)
        {
            Name = name;
            Kind = kind.Split(':')[0];
            ReturnType = kind.Contains(':') ? kind.Substring(kind.IndexOf(':') + 1) : null;
            Body = body;
            foreach (var line in parameters.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Split('\t');
                Parameters.Add((parts[0], parts[1], parts[2].Length == 0 ? null : parts[2], parts[3] == "1"));
            }
        }

        internal string ParametersText => string.Concat(Parameters.Select(p => p.Name + "\t" + p.Type + "\t" + (p.Default ?? "") + "\t" + (p.Output ? "1" : "0") + "\n"));

        internal List<Tok> Tokens => bodyTokens ??= TSqlBatch.Tokenize(Body);
    }

    internal sealed class TSqlResult
    {
        internal string[] Names;
        internal string[] Types;
        internal readonly List<object[]> Rows = new List<object[]>();
    }

    internal sealed partial class TSqlBatch
    {
        internal const string CatalogSchema =
            "CREATE TABLE IF NOT EXISTS [__Routines] ([Name] TEXT PRIMARY KEY COLLATE NOCASE, [Kind] TEXT NOT NULL, [Parameters] TEXT NOT NULL, [Body] TEXT NOT NULL);" +
            "CREATE TABLE IF NOT EXISTS [__Schemas] ([Name] TEXT PRIMARY KEY COLLATE NOCASE);" +
            "CREATE TABLE IF NOT EXISTS [__Types] ([Name] TEXT PRIMARY KEY COLLATE NOCASE, [Columns] TEXT NOT NULL);" +
            "CREATE TABLE IF NOT EXISTS [__Versions] ([Name] TEXT PRIMARY KEY, [Value] INTEGER);" +
            "CREATE TABLE IF NOT EXISTS [__Tables] ([Name] TEXT PRIMARY KEY COLLATE NOCASE, [Schema] TEXT NOT NULL, [Table] TEXT NOT NULL, [Rowversion] TEXT, [Keys] TEXT, [MinValid] INTEGER);";

        private sealed class Variable
        {
            internal object Value = DBNull.Value;
            internal string Type;
            internal string[] Columns;
        }

        private abstract class Node { }
        private sealed class Simple : Node { internal List<Tok> Toks; }
        private sealed class Block : Node { internal readonly List<Node> Items = new List<Node>(); }
        private sealed class IfNode : Node { internal List<Tok> Cond; internal Node Then, Else; internal bool Loop; }

        private static readonly HashSet<string> Starts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END", "EXEC", "EXECUTE",
            "WITH", "RETURN", "RAISERROR", "THROW", "PRINT", "CREATE", "ALTER", "DROP", "WHILE", "TRUNCATE", "WAITFOR",
            "COMMIT", "ROLLBACK", "DISABLE", "ENABLE", "USE",
        };

        private static readonly HashSet<string> Hints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "NOLOCK", "HOLDLOCK", "ROWLOCK", "UPDLOCK", "READPAST", "READUNCOMMITTED", "READCOMMITTED", "REPEATABLEREAD",
            "SERIALIZABLE", "TABLOCK", "TABLOCKX", "PAGLOCK", "XLOCK", "NOWAIT", "INDEX", "FORCESEEK", "FORCESCAN", "SNAPSHOT",
            "PAD_INDEX", "STATISTICS_NORECOMPUTE", "FILLFACTOR", "IGNORE_DUP_KEY", "ALLOW_ROW_LOCKS", "ALLOW_PAGE_LOCKS",
            "DATA_COMPRESSION", "ONLINE", "SORT_IN_TEMPDB", "DROP_EXISTING", "OPTIMIZE_FOR_SEQUENTIAL_KEY",
        };

        /// <summary>Words that may follow a table in FROM and are no alias.</summary>
        private static readonly HashSet<string> NotAlias = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "WHERE", "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER", "ON", "GROUP", "ORDER", "HAVING", "UNION", "EXCEPT",
            "INTERSECT", "LIMIT", "WITH", "OPTION", "APPLY", "FOR", "WINDOW", "SET", "OUTPUT", "VALUES", "SELECT",
        };

        private readonly SqlConnection connection;
        private readonly SqliteTransaction transaction;
        private readonly int timeout;
        private Dictionary<string, Variable> vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        private long rowCount;
        private bool noCount;
        private bool returned;
        private object returnValue;

        internal readonly List<TSqlResult> Results = new List<TSqlResult>();
        internal int RecordsAffected = -1;

        internal TSqlBatch(SqlConnection connection, SqliteTransaction transaction, int timeout, IEnumerable<SqlParameter> parameters)
        {
            this.connection = connection;
            this.transaction = transaction;
            this.timeout = timeout;
            foreach (var parameter in parameters)
                vars[parameter.Key] = FromParameter(parameter);
        }

        private Variable FromParameter(SqlParameter parameter)
        {
            if (parameter.SqlDbType != SqlDbType.Structured)
                return new Variable { Value = TSqlFunctions.ToSqlite(parameter.Value), Type = TypeOf(parameter.Value) };

            // A table-valued parameter travels as a JSON array of rows (each an array of values).
            var rows = new List<object[]>();
            string[] columns = null;
            switch (parameter.Value)
            {
                case DataTable table:
                    columns = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
                    foreach (DataRow row in table.Rows)
                        rows.Add(row.ItemArray);
                    break;
                case IEnumerable<SqlDataRecord> records:
                    foreach (var record in records)
                    {
                        columns ??= Enumerable.Range(0, record.FieldCount).Select(record.GetName).ToArray();
                        rows.Add(Enumerable.Range(0, record.FieldCount).Select(record.GetValue).ToArray());
                    }
                    break;
            }
            if (columns == null)
                connection.TableTypes.TryGetValue(RoutineName(Tokenize(parameter.TypeName ?? "")), out columns);
            var json = JsonSerializer.Serialize(rows.Select(r => r.Select(v => TSqlFunctions.ToSqlite(v) is var s && s is DBNull ? null : s is byte[] b ? Convert.ToBase64String(b) : s).ToArray()));
            return new Variable { Value = json, Columns = columns ?? new[] { "Value" } };
        }

        private static string TypeOf(object value) => value switch
        {
            Guid _ => "UNIQUEIDENTIFIER",
            DateTime _ => "DATETIME2",
            DateTimeOffset _ => "DATETIMEOFFSET",
            bool _ => "BIT",
            byte _ => "TINYINT",
            short _ => "SMALLINT",
            int _ => "INT",
            long _ => "BIGINT",
            double _ => "FLOAT",
            decimal _ => "DECIMAL",
            byte[] _ => "VARBINARY",
            System.Data.SqlTypes.SqlBinary _ => "VARBINARY",
            string _ => "NVARCHAR",
            _ => null,
        };

        // ---- tokens ------------------------------------------------------------------------

        internal static List<Tok> Tokenize(string sql)
        {
            var toks = new List<Tok>();
            var i = 0;
            while (i < sql.Length)
            {
                var c = sql[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && At(sql, i + 1) == '-') { while (i < sql.Length && sql[i] != '\n') i++; continue; }
                if (c == '/' && At(sql, i + 1) == '*')
                {
                    var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 2;
                    continue;
                }
                var start = i;
                if (c == '\'' || ((c == 'N' || c == 'n') && At(sql, i + 1) == '\''))
                {
                    if (c != '\'') i++;
                    var sb = new StringBuilder();
                    i++;
                    while (i < sql.Length)
                    {
                        if (sql[i] == '\'')
                        {
                            if (At(sql, i + 1) == '\'') { sb.Append('\''); i += 2; continue; }
                            break;
                        }
                        sb.Append(sql[i++]);
                    }
                    i++;
                    toks.Add(new Tok(TokKind.Str, sb.ToString()));
                    continue;
                }
                if (c == '[' || c == '"' || c == '`')
                {
                    var close = c == '[' ? ']' : c;
                    i++;
                    while (i < sql.Length && !(sql[i] == close && At(sql, i + 1) != close)) i += sql[i] == close ? 2 : 1;
                    i++;
                    toks.Add(new Tok(TokKind.QIdent, sql.Substring(start, Math.Min(i, sql.Length) - start)));
                    continue;
                }
                if (c == '0' && (At(sql, i + 1) == 'x' || At(sql, i + 1) == 'X'))
                {
                    i += 2;
                    while (i < sql.Length && Uri.IsHexDigit(sql[i])) i++;
                    toks.Add(new Tok(TokKind.Hex, sql.Substring(start + 2, i - start - 2)));
                    continue;
                }
                if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(sql, i + 1))))
                {
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    if (i < sql.Length && (sql[i] == 'e' || sql[i] == 'E') && (char.IsDigit(At(sql, i + 1)) || ((At(sql, i + 1) == '-' || At(sql, i + 1) == '+') && char.IsDigit(At(sql, i + 2)))))
                    {
                        i += 2;
                        while (i < sql.Length && char.IsDigit(sql[i])) i++;
                    }
                    toks.Add(new Tok(TokKind.Num, sql.Substring(start, i - start)));
                    continue;
                }
                if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
                {
                    var kind = TokKind.Word;
                    if (c == '@') { kind = At(sql, i + 1) == '@' ? TokKind.Var : TokKind.Param; i += kind == TokKind.Var ? 2 : 1; }
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '$' || sql[i] == '@')) i++;
                    toks.Add(new Tok(kind, sql.Substring(start, i - start)));
                    continue;
                }
                var two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
                if (two is "<=" or ">=" or "<>" or "!=" or "!<" or "!>" or "||" or "+=" or "-=" or "*=" or "/=" or "==")
                {
                    toks.Add(new Tok(TokKind.Punct, two));
                    i += 2;
                    continue;
                }
                toks.Add(new Tok(TokKind.Punct, c.ToString()));
                i++;
            }
            return toks;
        }

        private static char At(string s, int i) => i < s.Length ? s[i] : '\0';

        private static string Emit(IEnumerable<Tok> toks) => string.Join(" ", toks.Select(t => t.Emit()));

        private static int Close(List<Tok> toks, int open)
        {
            var depth = 0;
            for (var i = open; i < toks.Count; i++)
            {
                if (toks[i].IsP("(")) depth++;
                else if (toks[i].IsP(")") && --depth == 0) return i;
            }
            return toks.Count - 1;
        }

        /// <summary>Splits toks[from..to) at the commas outside parentheses.</summary>
        private static List<List<Tok>> SplitCommas(List<Tok> toks, int from, int to)
        {
            var parts = new List<List<Tok>>();
            var current = new List<Tok>();
            var depth = 0;
            for (var i = from; i < to; i++)
            {
                var t = toks[i];
                if (t.IsP("(")) depth++;
                if (t.IsP(")")) depth--;
                if (depth == 0 && t.IsP(",")) { parts.Add(current); current = new List<Tok>(); continue; }
                current.Add(t);
            }
            if (current.Count > 0 || parts.Count > 0) parts.Add(current);
            return parts;
        }

        /// <summary>The name a routine or type is kept under: its parts joined by '.', without dbo.</summary>
        internal static string RoutineName(List<Tok> chain)
        {
            var parts = chain.Where(t => t.IsIdent).Select(t => t.Kind == TokKind.QIdent ? t.Text.Substring(1, t.Text.Length - 2) : t.Text).ToList();
            if (parts.Count > 1 && parts[0].Equals("dbo", StringComparison.OrdinalIgnoreCase)) parts.RemoveAt(0);
            return string.Join(".", parts);
        }

        /// <summary>Index after a name chain (a, a.b, [a].[b].[c]) that starts at i.</summary>
        private static int ChainEnd(List<Tok> toks, int i)
        {
            if (i >= toks.Count || !toks[i].IsIdent) return i;
            i++;
            while (i + 1 < toks.Count && toks[i].IsP(".") && toks[i + 1].IsIdent) i += 2;
            return i;
        }

        // ---- statements --------------------------------------------------------------------

        private sealed class Parser
        {
            private readonly List<Tok> t;
            private int p;

            internal Parser(List<Tok> toks) { t = toks; }

            internal Block All()
            {
                var block = new Block();
                while (true)
                {
                    var node = Statement();
                    if (node == null) return block;
                    block.Items.Add(node);
                }
            }

            private void SkipSemis() { while (p < t.Count && t[p].IsP(";")) p++; }

            private Node Statement()
            {
                SkipSemis();
                if (p >= t.Count) return null;
                var first = t[p];
                var next = p + 1 < t.Count ? t[p + 1] : null;
                if (first.Is("BEGIN") && !(next != null && (next.Is("TRAN") || next.Is("TRANSACTION") || next.Is("DISTRIBUTED"))))
                {
                    p++;
                    var block = new Block();
                    while (true)
                    {
                        SkipSemis();
                        if (p >= t.Count) return block;
                        if (t[p].Is("END")) { p++; return block; }
                        block.Items.Add(Statement());
                    }
                }
                if (first.Is("IF") || first.Is("WHILE"))
                {
                    p++;
                    var node = new IfNode { Cond = Condition(), Loop = first.Is("WHILE") };
                    node.Then = Statement();
                    var save = p;
                    SkipSemis();
                    if (!node.Loop && p < t.Count && t[p].Is("ELSE")) { p++; node.Else = Statement(); }
                    else p = save;
                    return node;
                }
                if ((first.Is("CREATE") || first.Is("ALTER")) && t.Skip(p + 1).Take(3).Any(x => x.Is("PROC") || x.Is("PROCEDURE") || x.Is("FUNCTION") || x.Is("TRIGGER") || x.Is("VIEW")))
                {
                    var all = t.GetRange(p, t.Count - p);
                    p = t.Count;
                    return new Simple { Toks = all };
                }
                return SimpleStatement();
            }

            private List<Tok> Condition()
            {
                var start = p;
                int depth = 0, cases = 0;
                for (; p < t.Count; p++)
                {
                    var x = t[p];
                    if (x.IsP("(")) depth++;
                    else if (x.IsP(")")) depth--;
                    else if (depth == 0 && x.Is("CASE")) cases++;
                    else if (depth == 0 && cases > 0 && x.Is("END")) cases--;
                    else if (depth == 0 && cases == 0 && x.Kind == TokKind.Word && Starts.Contains(x.Text) && !x.Is("ELSE")) break;
                }
                return t.GetRange(start, p - start);
            }

            private Simple SimpleStatement()
            {
                var start = p;
                var k = t[p].Kind == TokKind.Word ? t[p].Name : "";
                p++;
                int depth = 0, cases = 0;
                bool seenSet = false, seenBody = false, mainSeen = false;
                for (; p < t.Count; p++)
                {
                    var x = t[p];
                    if (x.IsP("(")) { depth++; continue; }
                    if (x.IsP(")")) { depth--; continue; }
                    if (depth > 0) continue;
                    if (x.IsP(";")) break;
                    if (x.Kind != TokKind.Word) continue;
                    var w = x.Name;
                    if (w == "CASE") { cases++; continue; }
                    if (cases > 0) { if (w == "END") cases--; continue; }
                    if (w == "VALUES") { seenBody = true; continue; }
                    if (!Starts.Contains(w)) continue;
                    var prev = t[p - 1].Kind == TokKind.Word ? t[p - 1].Name : t[p - 1].Text;
                    var after = p + 1 < t.Count ? t[p + 1] : null;
                    if (w == "WITH" && (after == null || after.IsP("(") || !(p + 2 < t.Count && (t[p + 2].Is("AS") || t[p + 2].IsP("("))))) continue;
                    if (w == "SELECT")
                    {
                        if (prev is "UNION" or "ALL" or "EXCEPT" or "INTERSECT") continue;
                        if (k == "INSERT" && !seenBody) { seenBody = true; continue; }
                        if (k == "WITH" && !mainSeen) { mainSeen = true; continue; }
                    }
                    if (w is "INSERT" or "UPDATE" or "DELETE")
                    {
                        if (k == "MERGE" || prev is "THEN" or "KEY" or "ON" or "AFTER" or "BEFORE" or "OF" or "FOR" or "OR" or ",") continue;
                        if (k == "WITH" && !mainSeen) { mainSeen = true; continue; }
                    }
                    if (w == "SET")
                    {
                        if (k == "UPDATE" && !seenSet) { seenSet = true; continue; }
                        if (k == "WITH" && mainSeen && !seenSet) { seenSet = true; continue; }
                        if (k == "MERGE" || prev is "UPDATE" or "DELETE" || (k == "ALTER" && t[start + 1].Is("DATABASE"))) continue;
                    }
                    if (w is "DROP" or "ENABLE" or "DISABLE" && (k is "ALTER" || prev is "ON")) continue;
                    break;
                }
                return new Simple { Toks = t.GetRange(start, p - start) };
            }
        }

        // ---- running -----------------------------------------------------------------------

        internal void Run(string text)
        {
            foreach (var batch in Regex.Split(text, @"^[ \t]*GO[ \t]*;?[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                var toks = Tokenize(batch);
                if (toks.Count == 0) continue;
                // As in SQL Server, a batch may start with a procedure's name and no EXEC; the
                // command's parameters then go to the procedure's by name.
                if (toks[0].IsIdent && !Starts.Contains(toks[0].Text) && connection.Routines.TryGetValue(RoutineName(toks.GetRange(0, ChainEnd(toks, 0))), out var routine) && routine.Kind == "P")
                {
                    Exec(toks, 0, true);
                    continue;
                }
                returned = false;
                Execute(new Parser(toks).All());
            }
        }

        private void Execute(Node node)
        {
            if (returned || node == null) return;
            switch (node)
            {
                case Block block:
                    foreach (var item in block.Items)
                        Execute(item);
                    break;
                case IfNode branch when branch.Loop:
                    while (!returned && IsTrue(branch.Cond))
                        Execute(branch.Then);
                    break;
                case IfNode branch:
                    Execute(IsTrue(branch.Cond) ? branch.Then : branch.Else);
                    break;
                case Simple simple:
                    Statement(simple.Toks);
                    break;
            }
        }

        private bool IsTrue(List<Tok> cond)
        {
            var toks = new List<Tok> { new Tok(TokKind.Word, "SELECT"), new Tok(TokKind.Word, "CASE"), new Tok(TokKind.Word, "WHEN") };
            toks.AddRange(cond);
            toks.AddRange(Tokenize("THEN 1 ELSE 0 END"));
            return TSqlFunctions.ToLong(Scalar(toks)) == 1;
        }

        private object Eval(List<Tok> expr)
        {
            var toks = new List<Tok> { new Tok(TokKind.Word, "SELECT") };
            toks.AddRange(expr);
            return Scalar(toks);
        }

        private object Scalar(List<Tok> select)
        {
            var result = Query(select, out _);
            return result != null && result.Rows.Count > 0 ? result.Rows[0][0] : DBNull.Value;
        }

        private void Statement(List<Tok> toks)
        {
            var k = toks[0].Kind == TokKind.Word ? toks[0].Name : "";
            switch (k)
            {
                case "SET":
                    if (toks.Count > 2 && toks[1].Kind == TokKind.Param && toks[2].IsP("="))
                        Set(toks[1].Text, Eval(toks.GetRange(3, toks.Count - 3)));
                    else if (toks.Count > 2 && toks[1].Is("NOCOUNT"))
                        noCount = toks[2].Is("ON");
                    // SET TRANSACTION ISOLATION LEVEL, XACT_ABORT, ANSI_* ...: SQLite has no such settings.
                    return;
                case "DECLARE":
                    foreach (var part in SplitCommas(toks, 1, toks.Count))
                    {
                        if (part.Count < 2 || part[0].Kind != TokKind.Param) throw Unsupported(toks);
                        var eq = part.FindIndex(x => x.IsP("="));
                        var type = Emit(part.GetRange(1, (eq < 0 ? part.Count : eq) - 1).Where(x => !x.Is("AS")));
                        if (TSqlFunctions.BaseType(type) is "TABLE" or "CURSOR") throw Unsupported(toks);
                        vars[part[0].Text] = new Variable { Type = type };
                        if (eq >= 0) Set(part[0].Text, Eval(part.GetRange(eq + 1, part.Count - eq - 1)));
                    }
                    return;
                case "PRINT": case "WAITFOR": case "DISABLE": case "ENABLE": case "USE":
                    return;
                case "RETURN":
                    returnValue = toks.Count > 1 ? Eval(toks.GetRange(1, toks.Count - 1)) : 0L;
                    returned = true;
                    return;
                case "RAISERROR":
                {
                    var args = SplitCommas(toks, 2, Close(toks, 1));
                    var message = Convert.ToString(Eval(args[0]), CultureInfo.InvariantCulture);
                    if (args.Count < 2 || TSqlFunctions.ToLong(Eval(args[1])) > 10)
                        throw new SqlException(50000, message);
                    return;
                }
                case "THROW":
                {
                    var args = SplitCommas(toks, 1, toks.Count);
                    if (args.Count < 2) throw Unsupported(toks);
                    throw new SqlException((int)TSqlFunctions.ToLong(Eval(args[0])), Convert.ToString(Eval(args[1]), CultureInfo.InvariantCulture));
                }
                case "EXEC": case "EXECUTE":
                    Exec(toks, 1, false);
                    return;
                case "TRUNCATE":
                    toks = Tokenize("DELETE FROM").Concat(toks.Skip(2)).ToList();
                    break;
                case "CREATE": case "ALTER": case "DROP":
                    if (Catalog(toks) || Tracking(toks, false)) return;
                    break;
                case "SELECT":
                    if (toks.Count > 2 && toks[1].Kind == TokKind.Param && toks[2].IsP("="))
                    {
                        SelectInto(toks);
                        return;
                    }
                    break;
            }
            var result = Query(toks, out var affected);
            if (result != null)
                Results.Add(result);
            if (k is "CREATE" or "DROP")
                Tracking(toks, true);
            if (k is "INSERT" or "UPDATE" or "DELETE" or "MERGE" or "TRUNCATE" || (k == "WITH" && affected > 0))
            {
                rowCount = affected;
                if (!noCount)
                    RecordsAffected = Math.Max(RecordsAffected, 0) + affected;
            }
            else
                rowCount = result?.Rows.Count ?? 0;
        }

        private void Set(string name, object value)
        {
            if (!vars.TryGetValue(name, out var variable))
                throw new SqlException(137, "Must declare the scalar variable \"" + name + "\".");
            variable.Value = TSqlFunctions.ToSqlite(value);
        }

        /// <summary>SELECT @a = x, @b = y FROM ...: the last row sets the variables.</summary>
        private void SelectInto(List<Tok> toks)
        {
            var names = new List<string>();
            var select = new List<Tok>();
            var depth = 0;
            for (var i = 0; i < toks.Count; i++)
            {
                var x = toks[i];
                if (x.IsP("(")) depth++;
                if (x.IsP(")")) depth--;
                if (depth == 0 && x.Kind == TokKind.Param && i + 1 < toks.Count && toks[i + 1].IsP("=") && (toks[i - 1].Is("SELECT") || toks[i - 1].IsP(",")))
                {
                    names.Add(x.Text);
                    i++;
                    continue;
                }
                select.Add(x);
            }
            var result = Query(select, out _);
            rowCount = result?.Rows.Count ?? 0;
            if (result == null || result.Rows.Count == 0) return;
            var last = result.Rows[result.Rows.Count - 1];
            for (var i = 0; i < names.Count; i++)
                Set(names[i], last[i]);
        }

        private static SqlException Unsupported(List<Tok> toks) =>
            new SqlException(102, "The SQL Server stand-in does not run this statement: " + Emit(toks.Take(12)));

        /// <summary>EXEC [@ret =] name [args]: runs a stored procedure's body with its own variables.</summary>
        private void Exec(List<Tok> toks, int i, bool commandParameters)
        {
            string resultVariable = null;
            if (i + 1 < toks.Count && toks[i].Kind == TokKind.Param && toks[i + 1].IsP("="))
            {
                resultVariable = toks[i].Text;
                i += 2;
            }
            var end = ChainEnd(toks, i);
            var name = RoutineName(toks.GetRange(i, end - i));
            if (!connection.Routines.TryGetValue(name, out var routine) || routine.Kind != "P")
                throw new SqlException(2812, "Could not find stored procedure '" + name + "'.");

            var positional = new List<List<Tok>>();
            var named = new Dictionary<string, List<Tok>>(StringComparer.OrdinalIgnoreCase);
            foreach (var arg in end < toks.Count ? SplitCommas(toks, end, toks.Count) : new List<List<Tok>>())
            {
                var a = arg.Where(x => !x.Is("OUTPUT") && !x.Is("OUT")).ToList();
                if (a.Count > 2 && a[0].Kind == TokKind.Param && a[1].IsP("=")) named[a[0].Text] = a.GetRange(2, a.Count - 2);
                else if (a.Count > 0) positional.Add(a);
            }

            var scope = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
            var outputs = new List<(string Callee, string Caller)>();
            for (var n = 0; n < routine.Parameters.Count; n++)
            {
                var parameter = routine.Parameters[n];
                List<Tok> arg = n < positional.Count ? positional[n] : named.TryGetValue(parameter.Name, out var value) ? value : null;
                if (arg == null && commandParameters && vars.ContainsKey(parameter.Name))
                    arg = new List<Tok> { new Tok(TokKind.Param, parameter.Name) };
                Variable variable;
                if (arg == null)
                {
                    if (parameter.Default == null)
                        throw new SqlException(201, "Procedure or function '" + name + "' expects parameter '" + parameter.Name + "', which was not supplied.");
                    variable = new Variable { Value = TSqlFunctions.ToSqlite(Eval(Tokenize(parameter.Default))) };
                }
                else if (arg.Count == 1 && arg[0].Kind == TokKind.Param && vars.TryGetValue(arg[0].Text, out var given))
                {
                    variable = new Variable { Value = given.Value, Columns = given.Columns };
                    if (parameter.Output) outputs.Add((parameter.Name, arg[0].Text));
                }
                else
                    variable = new Variable { Value = TSqlFunctions.ToSqlite(Eval(arg)) };
                variable.Type = parameter.Type;
                scope[parameter.Name] = variable;
            }

            var caller = vars;
            vars = scope;
            returned = false;
            returnValue = 0L;
            try
            {
                Execute(new Parser(routine.Tokens).All());
            }
            finally
            {
                vars = caller;
                returned = false;
            }
            foreach (var (callee, to) in outputs)
                vars[to].Value = scope[callee].Value;
            if (resultVariable != null)
                Set(resultVariable, returnValue);
        }

        /// <summary>CREATE/ALTER/DROP of procedures, functions, schemas and table types. False: hand to SQLite.</summary>
        private bool Catalog(List<Tok> toks)
        {
            var verb = toks[0].Name;
            var i = 1;
            var replace = verb == "ALTER";
            if (i + 1 < toks.Count && toks[i].Is("OR") && toks[i + 1].Is("ALTER")) { replace = true; i += 2; }
            var what = i < toks.Count ? toks[i].Name : "";
            if (what == "PROC") what = "PROCEDURE";
            if (what is not ("PROCEDURE" or "FUNCTION" or "VIEW" or "SCHEMA" or "TYPE")) return false;
            i++;
            var ifExists = verb == "DROP" && i + 1 < toks.Count && toks[i].Is("IF") && toks[i + 1].Is("EXISTS");
            if (ifExists) i += 2;
            var end = ChainEnd(toks, i);
            var name = RoutineName(toks.GetRange(i, end - i));
            var table = what switch { "SCHEMA" => "__Schemas", "TYPE" => "__Types", _ => "__Routines" };

            if (verb == "DROP")
            {
                var exists = what == "TYPE" ? connection.TableTypes.Remove(name) : what == "SCHEMA" || connection.Routines.Remove(name);
                if (!exists && !ifExists)
                    throw new SqlException(3701, "Cannot drop '" + name + "', because it does not exist.");
                Write("DELETE FROM [" + table + "] WHERE [Name] = @name", ("@name", name));
                return true;
            }
            if (what == "SCHEMA")
            {
                if (TSqlFunctions.ToLong(Scalar(Tokenize("SELECT COUNT(*) FROM [__Schemas] WHERE [Name] = '" + name.Replace("'", "''") + "'"))) == 0)
                {
                    SqlConnection.Attach(connection.Inner, connection.File, name);
                    Write("INSERT INTO [__Schemas] ([Name]) VALUES (@name)", ("@name", name));
                }
                return true;
            }
            if (what == "TYPE")
            {
                var open = toks.FindIndex(end, x => x.IsP("("));
                if (open < 0 || !toks.Skip(end).Take(open - end).Any(x => x.Is("TABLE"))) return true;
                var columns = SplitCommas(toks, open + 1, Close(toks, open)).Where(c => c.Count > 0 && c[0].IsIdent && !c[0].Is("PRIMARY") && !c[0].Is("UNIQUE") && !c[0].Is("INDEX")).Select(c => c[0].Kind == TokKind.QIdent ? c[0].Text.Substring(1, c[0].Text.Length - 2) : c[0].Text).ToArray();
                connection.TableTypes[name] = columns;
                Write("INSERT OR REPLACE INTO [__Types] ([Name], [Columns]) VALUES (@name, @columns)", ("@name", name), ("@columns", string.Join(",", columns)));
                return true;
            }

            if (connection.Routines.ContainsKey(name) ? !replace : verb == "ALTER")
                throw new SqlException(verb == "ALTER" ? 208 : 2714, (verb == "ALTER" ? "Invalid object name '" : "There is already an object named '") + name + "' in the database.");
            var asAt = -1;
            for (int j = end, depth = 0; j < toks.Count; j++)
            {
                if (toks[j].IsP("(")) depth++;
                else if (toks[j].IsP(")")) depth--;
                else if (depth == 0 && toks[j].Is("AS")) { asAt = j; break; }
            }
            if (asAt < 0) throw Unsupported(toks);
            var header = toks.GetRange(end, asAt - end);
            var returnsAt = header.FindIndex(x => x.Is("RETURNS"));
            var returnsType = returnsAt < 0 ? null : Emit(header.Skip(returnsAt + 1).TakeWhile(x => !x.Is("WITH")));
            if (returnsAt >= 0) header = header.GetRange(0, returnsAt);
            if (header.Count > 0 && header[0].IsP("(") && Close(header, 0) == header.Count - 1) header = header.GetRange(1, header.Count - 2);
            var withAt = header.FindIndex(x => x.Is("WITH"));
            if (withAt >= 0) header = header.GetRange(0, withAt);

            var routine = new TSqlRoutine(name, "P", "", "");
            foreach (var part in SplitCommas(header, 0, header.Count).Where(x => x.Count > 0))
            {
                var eq = part.FindIndex(x => x.IsP("="));
                var flags = part.Where(x => x.Is("OUTPUT") || x.Is("OUT") || x.Is("READONLY") || x.Is("VARYING")).ToList();
                var type = Emit(part.GetRange(1, (eq < 0 ? part.Count : eq) - 1).Where(x => !x.Is("AS") && !flags.Contains(x)));
                var @default = eq < 0 ? null : Emit(part.Skip(eq + 1).Where(x => !flags.Contains(x)));
                routine.Parameters.Add((part[0].Text, type, @default, flags.Any(x => !x.Is("READONLY") && !x.Is("VARYING"))));
            }

            var body = toks.GetRange(asAt + 1, toks.Count - asAt - 1);
            var kind = what == "VIEW" ? "V" : "P";
            while (kind == "V" && body.Count > 0 && body[body.Count - 1].IsP(";")) body.RemoveAt(body.Count - 1);
            if (what == "FUNCTION")
            {
                // Only functions made of one RETURN are kept: they are put in place of their calls.
                if (body.Count > 0 && body[0].Is("BEGIN") && body[body.Count - 1].Is("END")) body = body.GetRange(1, body.Count - 2);
                while (body.Count > 0 && body[body.Count - 1].IsP(";")) body.RemoveAt(body.Count - 1);
                if (body.Count < 2 || !body[0].Is("RETURN") || returnsType == null || returnsType.StartsWith("@")) throw Unsupported(toks);
                body = body.GetRange(1, body.Count - 1);
                kind = TSqlFunctions.BaseType(returnsType) == "TABLE" ? "TF" : "SF";
                if (body[0].IsP("(") && Close(body, 0) == body.Count - 1) body = body.GetRange(1, body.Count - 2);
            }
            if (kind == "SF") kind += ":" + returnsType;
            var stored = new TSqlRoutine(name, kind, routine.ParametersText, Emit(body));
            connection.Routines[name] = stored;
            Write("INSERT OR REPLACE INTO [__Routines] ([Name], [Kind], [Parameters], [Body]) VALUES (@name, @kind, @parameters, @body)",
                ("@name", name), ("@kind", kind), ("@parameters", stored.ParametersText), ("@body", stored.Body));
            return true;
        }

        private void Write(string sql, params (string Name, object Value)[] parameters)
        {
            using var command = connection.Inner.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            foreach (var (n, v) in parameters)
                command.Parameters.AddWithValue(n, v);
            command.ExecuteNonQuery();
        }

        /// <summary>Hands one statement to SQLite; the rows it returns, or null.</summary>
        private TSqlResult Query(List<Tok> toks, out int affected)
        {
            var used = new List<string>();
            var types = new List<string>();
            var sql = Rewrite(toks, used, types);
            using var command = connection.Inner.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            command.CommandTimeout = timeout;
            foreach (var name in used)
            {
                if (name == "@__rowcount") { command.Parameters.AddWithValue(name, rowCount); continue; }
                if (!vars.TryGetValue(name, out var variable))
                    throw new SqlException(137, "Must declare the scalar variable \"" + name + "\".");
                command.Parameters.AddWithValue(name, variable.Value ?? DBNull.Value);
            }
            using var reader = command.ExecuteReader();
            TSqlResult result = null;
            if (reader.FieldCount > 0)
            {
                result = new TSqlResult { Names = new string[reader.FieldCount], Types = new string[reader.FieldCount] };
                for (var i = 0; i < reader.FieldCount; i++)
                    result.Names[i] = reader.GetName(i);
                var first = true;
                while (reader.Read())
                {
                    if (first)
                    {
                        for (var i = 0; i < reader.FieldCount; i++)
                            result.Types[i] = types.Count == reader.FieldCount && types[i] != null ? types[i] : reader.GetDataTypeName(i);
                        first = false;
                    }
                    var row = new object[reader.FieldCount];
                    for (var i = 0; i < row.Length; i++)
                        row[i] = TSqlFunctions.FromSqlite(reader.GetValue(i), result.Types[i]);
                    result.Rows.Add(row);
                }
                if (first)
                    for (var i = 0; i < reader.FieldCount; i++)
                        result.Types[i] = types.Count == reader.FieldCount && types[i] != null ? types[i] : SafeType(reader, i);
            }
            while (reader.NextResult()) { }
            affected = Math.Max(reader.RecordsAffected, 0);
            return result;
        }

        private static string SafeType(SqliteDataReader reader, int i)
        {
            try { return reader.GetDataTypeName(i); }
            catch (InvalidOperationException) { return null; }
        }

        // ---- rewriting ---------------------------------------------------------------------

        private string Rewrite(List<Tok> source, List<string> used, List<string> types)
        {
            var t = new List<Tok>(source);
            Inline(t, 0);

            for (var i = 0; i < t.Count; i++)
            {
                var x = t[i];
                var next = i + 1 < t.Count ? t[i + 1] : null;
                // [dbo].x -> x
                if (x.IsIdent && x.Name == "DBO" && next != null && next.IsP(".") && (i == 0 || !t[i - 1].IsP(".")))
                {
                    t.RemoveRange(i, 2);
                    i--;
                    continue;
                }
                if (next == null) continue;
                // WITH (NOLOCK, INDEX(...)), (NOLOCK) and OPTION (...)
                if ((x.Is("WITH") && next.IsP("(") && i + 2 < t.Count && Hints.Contains(t[i + 2].Text)) || (x.Is("OPTION") && next.IsP("(")))
                {
                    t.RemoveRange(i, Close(t, i + 1) - i + 1);
                    i--;
                    continue;
                }
                if (x.IsP("(") && next.Is("NOLOCK") && i + 2 < t.Count && t[i + 2].IsP(")"))
                {
                    t.RemoveRange(i, 3);
                    i--;
                    continue;
                }
                if (next.IsP("(") && i + 2 < t.Count && ChangeTracking(t, i))
                {
                    i--;
                    continue;
                }
                if (next.IsP("(") && i + 2 < t.Count)
                {
                    if ((x.Is("DATEADD") || x.Is("DATEDIFF")) && t[i + 2].Kind == TokKind.Word)
                        t[i + 2] = new Tok(TokKind.Str, t[i + 2].Text);
                    else if (x.Is("CONVERT") || x.Is("TRY_CONVERT"))
                    {
                        var comma = i + 2;
                        while (comma < t.Count && !t[comma].IsP(",")) comma = t[comma].IsP("(") ? Close(t, comma) + 1 : comma + 1;
                        var type = Emit(t.GetRange(i + 2, comma - i - 2));
                        t.RemoveRange(i + 2, comma - i - 2);
                        t.Insert(i + 2, new Tok(TokKind.Str, type));
                        t[i] = new Tok(TokKind.Word, "CONVERT");
                    }
                    else if (x.Is("ISNULL"))
                        t[i] = new Tok(TokKind.Word, "IFNULL");
                    else if (x.Is("SCOPE_IDENTITY"))
                        t[i] = new Tok(TokKind.Word, "last_insert_rowid");
                    else if (x.Kind == TokKind.Word && (x.Name.Contains("CHAR") || x.Name.Contains("BINARY")) && t[i + 2].Is("MAX") && i + 3 < t.Count && t[i + 3].IsP(")"))
                        t.RemoveRange(i + 1, 3);
                    else if (x.Is("IDENTITY") && i > 0)
                    {
                        t.RemoveRange(i, Close(t, i + 1) - i + 1);
                        t[i - 1] = new Tok(TokKind.Word, "INTEGER");
                        i--;
                    }
                    else if (x.Is("INCLUDE") && t.Count > 0 && t[0].Is("CREATE"))
                    {
                        t.RemoveRange(i, Close(t, i + 1) - i + 1);
                        i--;
                    }
                }
                if (x.Is("DEFAULT") && next.Kind == TokKind.Word && i + 2 < t.Count && t[i + 2].IsP("("))
                {
                    t.Insert(Close(t, i + 2) + 1, new Tok(TokKind.Punct, ")"));
                    t.Insert(i + 1, new Tok(TokKind.Punct, "("));
                }
                if ((x.Is("CLUSTERED") || x.Is("NONCLUSTERED")) && t[0].Is("CREATE"))
                {
                    t.RemoveAt(i);
                    i--;
                    continue;
                }
                if (x.Is("ON") && next.IsIdent && next.Name == "PRIMARY" && i > 0 && t[i - 1].IsP(")"))
                {
                    t.RemoveRange(i, 2);
                    i--;
                }
            }

            for (var i = 0; i < t.Count; i++)
            {
                var x = t[i];
                if (x.Kind == TokKind.Var)
                {
                    var name = x.Text.ToUpperInvariant();
                    if (name == "@@ROWCOUNT") t[i] = new Tok(TokKind.Param, "@__rowcount");
                    else if (name == "@@IDENTITY") t[i] = new Tok(TokKind.Raw, "last_insert_rowid()");
                    else if (name == "@@DBTS") t[i] = new Tok(TokKind.Raw, "IFNULL((SELECT [Value] FROM main.[__Versions] WHERE [Name] = 'DBTS'), 0)");
                }
                if (t[i].Kind != TokKind.Param) continue;
                if (vars.TryGetValue(t[i].Text, out var variable) && variable.Columns != null && i > 0 && (t[i - 1].Is("FROM") || t[i - 1].Is("JOIN") || t[i - 1].Is("IN") || t[i - 1].Is("APPLY")))
                {
                    var key = vars.Keys.First(k => k.Equals(t[i].Text, StringComparison.OrdinalIgnoreCase));
                    var columns = t[i - 1].Is("IN") ? variable.Columns.Take(1) : variable.Columns;
                    var sql = "(SELECT " + string.Join(", ", columns.Select((c, n) => "json_extract([__tvp].[value], '$[" + n + "]') AS [" + c.Replace("]", "]]") + "]")) + " FROM json_each(" + key + ") AS [__tvp])";
                    t[i] = new Tok(TokKind.Raw, sql);
                    if (!used.Contains(key)) used.Add(key);
                    continue;
                }
                var param = vars.Keys.FirstOrDefault(k => k.Equals(t[i].Text, StringComparison.OrdinalIgnoreCase)) ?? t[i].Text;
                t[i] = new Tok(TokKind.Param, param);
                if (!used.Contains(param)) used.Add(param);
            }

            Top(t);
            Output(t);
            if (t.Count > 0 && t[0].Is("SELECT"))
                Types(t, types);
            return Emit(t);
        }

        /// <summary>Puts stored functions in place of their calls.</summary>
        private void Inline(List<Tok> t, int depth)
        {
            if (depth > 16 || connection.Routines.Count == 0) return;
            for (var i = 0; i < t.Count; i++)
            {
                if (!t[i].IsIdent || (i > 0 && t[i - 1].IsP("."))) continue;
                var end = ChainEnd(t, i);
                var call = end < t.Count && t[end].IsP("(");
                if (!call && (i == 0 || !(t[i - 1].Is("FROM") || t[i - 1].Is("JOIN") || t[i - 1].Is("APPLY")))) continue;
                if (!connection.Routines.TryGetValue(RoutineName(t.GetRange(i, end - i)), out var routine) || routine.Kind == "P" || call == (routine.Kind == "V")) continue;
                if (!call)
                {
                    // A view is put in place of its name as a subquery, under the view's name unless an alias follows.
                    var view = new List<Tok> { new Tok(TokKind.Punct, "(") };
                    view.AddRange(routine.Tokens);
                    Inline(view, depth + 1);
                    view.Add(new Tok(TokKind.Punct, ")"));
                    var a = end < t.Count ? t[end] : null;
                    if (a == null || !(a.Is("AS") || a.Kind == TokKind.QIdent || (a.Kind == TokKind.Word && !NotAlias.Contains(a.Text))))
                        view.AddRange(new[] { new Tok(TokKind.Word, "AS"), t[end - 1] });
                    t.RemoveRange(i, end - i);
                    t.InsertRange(i, view);
                    i += view.Count - 1;
                    continue;
                }
                var close = Close(t, end);
                var args = SplitCommas(t, end + 1, close);
                var body = new List<Tok>();
                foreach (var b in routine.Tokens)
                {
                    var n = b.Kind == TokKind.Param ? routine.Parameters.FindIndex(p => p.Name.Equals(b.Text, StringComparison.OrdinalIgnoreCase)) : -1;
                    if (n < 0) { body.Add(b); continue; }
                    var arg = n < args.Count && !(args[n].Count == 1 && args[n][0].Is("DEFAULT")) ? args[n] : Tokenize(routine.Parameters[n].Default ?? "NULL");
                    if (arg.Count == 1) body.Add(arg[0]);
                    else { body.Add(new Tok(TokKind.Punct, "(")); body.AddRange(arg); body.Add(new Tok(TokKind.Punct, ")")); }
                }
                Inline(body, depth + 1);
                body.Insert(0, new Tok(TokKind.Punct, "("));
                body.Add(new Tok(TokKind.Punct, ")"));
                if (routine.ReturnType != null)
                {
                    // CAST to the RETURNS type, so the value comes back typed as in SQL Server.
                    body.Insert(0, new Tok(TokKind.Word, "CAST"));
                    body.Insert(1, new Tok(TokKind.Punct, "("));
                    body.Add(new Tok(TokKind.Word, "AS"));
                    body.AddRange(Tokenize(routine.ReturnType));
                    body.Add(new Tok(TokKind.Punct, ")"));
                }
                t.RemoveRange(i, close - i + 1);
                t.InsertRange(i, body);
                i += body.Count - 1;
            }
        }

        /// <summary>SELECT [DISTINCT] TOP n / TOP (n) -> LIMIT n at the end of that SELECT.</summary>
        private static void Top(List<Tok> t)
        {
            for (var s = t.Count - 1; s >= 0; s--)
            {
                if (!t[s].Is("SELECT")) continue;
                var at = s + 1;
                if (at < t.Count && (t[at].Is("DISTINCT") || t[at].Is("ALL"))) at++;
                if (at >= t.Count || !t[at].Is("TOP")) continue;
                var exprEnd = t[at + 1].IsP("(") ? Close(t, at + 1) + 1 : at + 2;
                var limit = t.GetRange(at + 1, exprEnd - at - 1);
                var remove = exprEnd - at;
                if (exprEnd < t.Count && t[exprEnd].Is("PERCENT")) remove++;
                if (at + remove + 1 < t.Count && t[at + remove].Is("WITH") && t[at + remove + 1].Is("TIES")) remove += 2;
                t.RemoveRange(at, remove);
                var depth = 0;
                var end = s + 1;
                for (; end < t.Count; end++)
                {
                    if (t[end].IsP("(")) depth++;
                    else if (t[end].IsP(")") && --depth < 0) break;
                    else if (depth == 0 && (t[end].IsP(";") || t[end].Is("UNION") || t[end].Is("EXCEPT") || t[end].Is("INTERSECT"))) break;
                }
                t.Insert(end, new Tok(TokKind.Word, "LIMIT"));
                t.InsertRange(end + 1, limit);
            }
        }

        /// <summary>OUTPUT inserted.x / deleted.x -> RETURNING x; T-SQL DELETE forms SQLite lacks.</summary>
        private static void Output(List<Tok> t)
        {
            if (t.Count == 0 || !(t[0].Is("INSERT") || t[0].Is("UPDATE") || t[0].Is("DELETE"))) return;
            var returning = new List<Tok>();
            var depth = 0;
            for (var i = 1; i < t.Count; i++)
            {
                if (t[i].IsP("(")) depth++;
                if (t[i].IsP(")")) depth--;
                if (depth != 0 || !t[i].Is("OUTPUT")) continue;
                var end = i + 1;
                for (var d = 0; end < t.Count; end++)
                {
                    if (t[end].IsP("(")) d++;
                    if (t[end].IsP(")")) d--;
                    if (d == 0 && (t[end].Is("FROM") || t[end].Is("WHERE") || t[end].Is("VALUES") || t[end].Is("SELECT") || t[end].Is("DEFAULT") || t[end].Is("INTO"))) break;
                }
                if (end < t.Count && t[end].Is("INTO"))
                    throw new SqlException(102, "The SQL Server stand-in does not run OUTPUT ... INTO.");
                for (var j = i + 1; j < end; j++)
                {
                    if (j + 1 < end && t[j].IsIdent && (t[j].Name == "INSERTED" || t[j].Name == "DELETED") && t[j + 1].IsP(".")) { j++; continue; }
                    returning.Add(t[j]);
                }
                t.RemoveRange(i, end - i);
                break;
            }

            if (t[0].Is("DELETE"))
            {
                var i = 1;
                List<Tok> top = null;
                if (i < t.Count && t[i].Is("TOP"))
                {
                    var e = t[i + 1].IsP("(") ? Close(t, i + 1) + 1 : i + 2;
                    top = t.GetRange(i + 1, e - i - 1);
                    i = e;
                }
                if (i < t.Count && t[i].Is("FROM")) i++;
                var targetEnd = ChainEnd(t, i);
                var target = t.GetRange(i, targetEnd - i);
                var from = -1;
                var where = -1;
                for (int j = targetEnd, d = 0; j < t.Count; j++)
                {
                    if (t[j].IsP("(")) d++;
                    if (t[j].IsP(")")) d--;
                    if (d == 0 && from < 0 && where < 0 && t[j].Is("FROM")) from = j;
                    if (d == 0 && where < 0 && t[j].Is("WHERE")) where = j;
                }
                var rewritten = new List<Tok> { new Tok(TokKind.Word, "DELETE"), new Tok(TokKind.Word, "FROM") };
                if (from < 0 && top == null)
                {
                    rewritten.AddRange(target);
                    rewritten.AddRange(t.Skip(targetEnd));
                }
                else
                {
                    var source = from < 0 ? target : t.GetRange(from + 1, (where < 0 ? t.Count : where) - from - 1);
                    var table = target;
                    // DELETE x FROM t AS x JOIN ...: the table behind the alias
                    for (var j = 0; j < source.Count && target.Count == 1; j++)
                    {
                        if (j > 0 && !source[j - 1].Is("JOIN") && !source[j - 1].IsP(",")) continue;
                        var e = ChainEnd(source, j);
                        if (e == j) continue;
                        var alias = e < source.Count && source[e].Is("AS") ? e + 1 : e;
                        if (alias < source.Count && source[alias].IsIdent && source[alias].Name == target[0].Name && !(e - j == 1 && source[j].Name == target[0].Name)) { table = source.GetRange(j, e - j); break; }
                    }
                    rewritten.AddRange(table);
                    rewritten.AddRange(Tokenize("WHERE rowid IN ( SELECT"));
                    rewritten.AddRange(target);
                    rewritten.AddRange(Tokenize(". rowid FROM"));
                    rewritten.AddRange(source);
                    if (where >= 0) rewritten.AddRange(t.Skip(where));
                    if (top != null) { rewritten.Add(new Tok(TokKind.Word, "LIMIT")); rewritten.AddRange(top); }
                    rewritten.Add(new Tok(TokKind.Punct, ")"));
                }
                t.Clear();
                t.AddRange(rewritten);
            }

            if (t[0].Is("INSERT"))
            {
                // VALUES (..., DEFAULT, ...) with a column list: the column is left out.
                var open = t.FindIndex(x => x.IsP("("));
                var values = t.FindIndex(x => x.Is("VALUES"));
                if (open > 0 && values > open && values + 1 < t.Count && t[values + 1].IsP("(") && Close(t, values + 1) == t.Count - 1)
                {
                    var columns = SplitCommas(t, open + 1, Close(t, open));
                    var items = SplitCommas(t, values + 2, t.Count - 1);
                    if (columns.Count == items.Count && items.Any(v => v.Count == 1 && v[0].Is("DEFAULT")))
                    {
                        var keep = Enumerable.Range(0, items.Count).Where(n => !(items[n].Count == 1 && items[n][0].Is("DEFAULT"))).ToList();
                        var rebuilt = t.GetRange(0, open);
                        if (keep.Count == 0)
                            rebuilt.AddRange(Tokenize("DEFAULT VALUES"));
                        else
                        {
                            rebuilt.Add(new Tok(TokKind.Punct, "("));
                            rebuilt.AddRange(Tokenize(string.Join(" , ", keep.Select(n => Emit(columns[n])))));
                            rebuilt.AddRange(Tokenize(") VALUES ("));
                            foreach (var n in keep)
                            {
                                rebuilt.AddRange(items[n]);
                                rebuilt.Add(new Tok(TokKind.Punct, ","));
                            }
                            rebuilt[rebuilt.Count - 1] = new Tok(TokKind.Punct, ")");
                        }
                        t.Clear();
                        t.AddRange(rebuilt);
                    }
                }
            }

            if (returning.Count > 0)
            {
                while (t.Count > 0 && t[t.Count - 1].IsP(";")) t.RemoveAt(t.Count - 1);
                t.Add(new Tok(TokKind.Word, "RETURNING"));
                t.AddRange(returning);
            }
        }

        /// <summary>The T-SQL type of each selected expression that SQLite gives no declared type for.</summary>
        private void Types(List<Tok> t, List<string> types)
        {
            var end = 1;
            for (var depth = 0; end < t.Count; end++)
            {
                if (t[end].IsP("(")) depth++;
                if (t[end].IsP(")")) depth--;
                if (depth == 0 && (t[end].Is("FROM") || t[end].Is("WHERE") || t[end].Is("GROUP") || t[end].Is("ORDER") || t[end].Is("UNION") || t[end].Is("LIMIT") || t[end].IsP(";"))) break;
            }
            var start = t.Count > 1 && (t[1].Is("DISTINCT") || t[1].Is("ALL")) ? 2 : 1;
            foreach (var item in SplitCommas(t, start, end))
            {
                var e = item;
                if (e.Count > 2 && e[e.Count - 2].Is("AS")) e = e.GetRange(0, e.Count - 2);
                else if (e.Count > 1 && e[e.Count - 1].IsIdent && (e[e.Count - 2].IsP(")") || e[e.Count - 2].Kind is TokKind.Word or TokKind.QIdent or TokKind.Num or TokKind.Str or TokKind.Param)) e = e.GetRange(0, e.Count - 1);
                var cast = e.Count > 2 && e[0].Is("CAST") && e[1].IsP("(") && Close(e, 1) == e.Count - 1;
                var asAt = e.FindLastIndex(x => x.Is("AS"));
                string type = null;
                if (e.Count == 0) { }
                else if (e.Count == 1 && e[0].Kind == TokKind.Param && vars.TryGetValue(e[0].Text, out var v)) type = v.Type;
                else if (e.Count == 1 && e[0].Kind == TokKind.Num && !e[0].Text.Contains('.')) type = "INT";
                else if (cast && asAt > 1) type = Emit(e.GetRange(asAt + 1, e.Count - 2 - asAt));
                else if (e[0].Is("CONVERT") && e.Count > 3 && e[2].Kind == TokKind.Str && Close(e, 1) == e.Count - 1) type = e[2].Text;
                else if (e.Count > 2 && e[1].IsP("(") && Close(e, 1) == e.Count - 1)
                    type = e[0].Name switch
                    {
                        "COUNT" or "LEN" or "DATEDIFF" => "INT",
                        "COUNT_BIG" => "BIGINT",
                        "GETUTCDATE" or "GETDATE" or "SYSDATETIME" or "SYSUTCDATETIME" or "DATEADD" => "DATETIME2",
                        "NEWID" => "UNIQUEIDENTIFIER",
                        "LAST_INSERT_ROWID" => "DECIMAL",
                        _ => null,
                    };
                types.Add(type);
            }
        }
    }
}
