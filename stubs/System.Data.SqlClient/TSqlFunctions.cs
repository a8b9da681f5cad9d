// Part of the SQL Server stand-in: the T-SQL functions SQLite lacks (GETUTCDATE, NEWID, DATEADD,
// DATEDIFF, LEN, CONVERT, GREATEST ...), registered on each
// connection, and the formats values take in the SQLite file. Guids are stored as upper-case
// text, date-times as "yyyy-MM-dd HH:mm:ss.fffffff" (so text order is time order), booleans
// as 1/0; readers turn them back by the column's declared T-SQL type.
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    internal static class TSqlFunctions
    {
        internal const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fffffff";
        internal const string DateTimeOffsetFormat = "yyyy-MM-dd HH:mm:ss.fffffff zzz";

        internal static void Register(SqliteConnection connection)
        {
            connection.CreateFunction("GETUTCDATE", () => Format(DateTime.UtcNow));
            connection.CreateFunction("SYSUTCDATETIME", () => Format(DateTime.UtcNow));
            connection.CreateFunction("GETDATE", () => Format(DateTime.Now));
            connection.CreateFunction("SYSDATETIME", () => Format(DateTime.Now));
            connection.CreateFunction("NEWID", () => Guid.NewGuid().ToString("D").ToUpperInvariant());
            connection.CreateFunction("DATEADD", (string part, object number, object date) => DateAdd(part, number, date));
            connection.CreateFunction("DATEDIFF", (string part, object start, object end) => DateDiff(part, start, end));
            connection.CreateFunction("LEN", (object value) => value is string s ? s.TrimEnd(' ').Length : value is byte[] b ? b.Length : value == null || value is DBNull ? null : (object)System.Convert.ToString(value, CultureInfo.InvariantCulture).Length);
            connection.CreateFunction("CONVERT", (object[] args) => args.Length < 2 ? null : Convert((string)args[0], args[1]));
            // GREATEST skips NULLs (SQLite's max(a, b) would give NULL).
            connection.CreateFunction("GREATEST", (object[] args) => args.Where(a => a != null && !(a is DBNull)).OrderByDescending(a => a, Comparer<object>.Create(Compare)).FirstOrDefault());
        }

        private static int Compare(object a, object b) => a is string || b is string
            ? string.CompareOrdinal(System.Convert.ToString(a, CultureInfo.InvariantCulture), System.Convert.ToString(b, CultureInfo.InvariantCulture))
            : System.Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(System.Convert.ToDouble(b, CultureInfo.InvariantCulture));

        internal static string Format(DateTime value) => value.ToString(DateTimeFormat, CultureInfo.InvariantCulture);

        /// <summary>A .NET value as SQLite stores it.</summary>
        internal static object ToSqlite(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return DBNull.Value;
                case INullable n when n.IsNull:
                    return DBNull.Value;
                case SqlBinary b:
                    return b.Value;
                case SqlGuid g:
                    return ToSqlite(g.Value);
                case SqlString s:
                    return s.Value;
                case Guid g:
                    return g.ToString("D").ToUpperInvariant();
                case DateTime d:
                    return Format(d);
                case DateTimeOffset o:
                    return o.ToString(DateTimeOffsetFormat, CultureInfo.InvariantCulture);
                case TimeSpan t:
                    return t.ToString("c", CultureInfo.InvariantCulture);
                case bool b:
                    return b ? 1L : 0L;
                case Enum e:
                    return System.Convert.ToInt64(e, CultureInfo.InvariantCulture);
                case ulong u:
                    return unchecked((long)u);
                case float _:
                case double _:
                case decimal _:
                    return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case char c:
                    return c.ToString();
                case string _:
                case byte[] _:
                    return value;
                case IConvertible c when c.GetTypeCode() >= TypeCode.SByte && c.GetTypeCode() <= TypeCode.UInt32 || c.GetTypeCode() == TypeCode.Int64:
                    return System.Convert.ToInt64(value, CultureInfo.InvariantCulture);
                default:
                    return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>A stored value as the declared T-SQL type gives it back (null type: as stored).</summary>
        internal static object FromSqlite(object value, string type)
        {
            if (value == null || value is DBNull)
                return DBNull.Value;
            switch (BaseType(type))
            {
                case "UNIQUEIDENTIFIER": return value is byte[] g && g.Length == 16 ? new Guid(g) : Guid.Parse(System.Convert.ToString(value, CultureInfo.InvariantCulture));
                case "DATETIME": case "DATETIME2": case "SMALLDATETIME": case "DATE": return ToDateTime(value);
                case "DATETIMEOFFSET": return DateTimeOffset.Parse((string)value, CultureInfo.InvariantCulture);
                case "TIME": return TimeSpan.Parse((string)value, CultureInfo.InvariantCulture);
                case "BIT": return ToLong(value) != 0;
                case "TINYINT": return unchecked((byte)ToLong(value));
                case "SMALLINT": return unchecked((short)ToLong(value));
                case "INT": return unchecked((int)ToLong(value));
                case "BIGINT": return ToLong(value);
                case "DECIMAL": case "NUMERIC": case "MONEY": case "SMALLMONEY": return System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                case "FLOAT": return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case "REAL": return value is double ? (object)System.Convert.ToSingle(value, CultureInfo.InvariantCulture) : value;
                case "BINARY": case "VARBINARY": case "IMAGE": case "ROWVERSION": case "TIMESTAMP": return ToBytes(value);
                case "CHAR": case "VARCHAR": case "NCHAR": case "NVARCHAR": case "NTEXT": case "XML": case "SYSNAME": return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            // No T-SQL type known (an expression): text in the stored Guid or date-time form is
            // taken as that type, since SQL Server would have typed it.
            if (value is string s)
            {
                if (s.Length == 36 && s[8] == '-' && s[13] == '-' && Guid.TryParseExact(s, "D", out var guid))
                    return guid;
                if (s.Length >= 19 && s[4] == '-' && s[10] == ' ' && DateTime.TryParseExact(s, new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    return date;
            }
            return value;
        }

        internal static string BaseType(string type)
        {
            if (string.IsNullOrEmpty(type))
                return "";
            var end = type.IndexOf('(');
            return (end < 0 ? type : type.Substring(0, end)).Trim().Trim('[', ']').ToUpperInvariant();
        }

        internal static long ToLong(object value) => value switch
        {
            long l => l,
            bool b => b ? 1 : 0,
            string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : (long)double.Parse(s, CultureInfo.InvariantCulture),
            byte[] b => b.Length == 0 ? 0 : (long)ToULong(b),
            _ => System.Convert.ToInt64(value, CultureInfo.InvariantCulture),
        };

        private static ulong ToULong(byte[] b)
        {
            ulong result = 0;
            foreach (var x in b)
                result = result << 8 | x;
            return result;
        }

        internal static DateTime ToDateTime(object value) => value is DateTime d ? d : DateTime.Parse(System.Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None);

        /// <summary>
        /// Bytes of a stored value. An integer gives its 8 bytes big-endian, so a ROWVERSION column
        /// that the schema keeps as a counter reads as SQL Server's rowversion does.
        /// </summary>
        internal static byte[] ToBytes(object value)
        {
            switch (value)
            {
                case byte[] b:
                    return b;
                case long l:
                    var bytes = new byte[8];
                    for (var i = 7; i >= 0; i--, l >>= 8)
                        bytes[i] = (byte)l;
                    return bytes;
                default:
                    return Encoding.UTF8.GetBytes(System.Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>CONVERT(type, value): the stand-in passes the type as text ('BIGINT').</summary>
        private static object Convert(string type, object value)
        {
            if (value == null || value is DBNull)
                return null;
            switch (BaseType(type))
            {
                case "BIT": return ToLong(value) != 0 ? 1L : 0L;
                case "TINYINT": case "SMALLINT": case "INT": case "BIGINT": return ToLong(value);
                case "FLOAT": case "REAL": case "DECIMAL": case "NUMERIC": case "MONEY": return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case "UNIQUEIDENTIFIER": return ToSqlite(FromSqlite(value, "UNIQUEIDENTIFIER"));
                case "DATE": return ToDateTime(value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                case "DATETIME": case "DATETIME2": case "SMALLDATETIME": return Format(ToDateTime(value));
                case "BINARY": case "VARBINARY": return ToBytes(value);
                default: return System.Convert.ToString(value is byte[] b ? Encoding.UTF8.GetString(b) : value, CultureInfo.InvariantCulture);
            }
        }

        private static object DateAdd(string part, object number, object date)
        {
            if (date == null || date is DBNull || number == null || number is DBNull)
                return null;
            var d = ToDateTime(date);
            var n = ToLong(number);
            switch (part.ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": d = d.AddYears((int)n); break;
                case "quarter": case "qq": case "q": d = d.AddMonths((int)n * 3); break;
                case "month": case "mm": case "m": d = d.AddMonths((int)n); break;
                case "week": case "wk": case "ww": d = d.AddDays(n * 7); break;
                case "day": case "dd": case "d": case "dayofyear": case "dy": case "y": case "weekday": case "dw": d = d.AddDays(n); break;
                case "hour": case "hh": d = d.AddHours(n); break;
                case "minute": case "mi": case "n": d = d.AddMinutes(n); break;
                case "second": case "ss": case "s": d = d.AddSeconds(n); break;
                case "millisecond": case "ms": d = d.AddMilliseconds(n); break;
                case "microsecond": case "mcs": d = d.AddTicks(n * 10); break;
                case "nanosecond": case "ns": d = d.AddTicks(n / 100); break;
                default: throw new ArgumentException("DATEADD: unknown date part " + part);
            }
            return Format(d);
        }

        /// <summary>DATEDIFF counts the boundaries of the part crossed between the two dates, as T-SQL does.</summary>
        private static object DateDiff(string part, object start, object end)
        {
            if (start == null || start is DBNull || end == null || end is DBNull)
                return null;
            var a = ToDateTime(start);
            var b = ToDateTime(end);
            switch (part.ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": return (long)(b.Year - a.Year);
                case "quarter": case "qq": case "q": return (long)((b.Year - a.Year) * 4 + (b.Month - 1) / 3 - (a.Month - 1) / 3);
                case "month": case "mm": case "m": return (long)((b.Year - a.Year) * 12 + b.Month - a.Month);
                case "week": case "wk": case "ww": return (long)Math.Floor((b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).TotalDays / 7);
                case "day": case "dd": case "d": case "dayofyear": case "dy": case "y": return (long)(b.Date - a.Date).TotalDays;
                case "hour": case "hh": return b.Ticks / TimeSpan.TicksPerHour - a.Ticks / TimeSpan.TicksPerHour;
                case "minute": case "mi": case "n": return b.Ticks / TimeSpan.TicksPerMinute - a.Ticks / TimeSpan.TicksPerMinute;
                case "second": case "ss": case "s": return b.Ticks / TimeSpan.TicksPerSecond - a.Ticks / TimeSpan.TicksPerSecond;
                case "millisecond": case "ms": return b.Ticks / TimeSpan.TicksPerMillisecond - a.Ticks / TimeSpan.TicksPerMillisecond;
                default: throw new ArgumentException("DATEDIFF: unknown date part " + part);
            }
        }
    }
}
