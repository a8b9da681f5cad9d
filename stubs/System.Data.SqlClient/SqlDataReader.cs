// Stand-in for System.Data.SqlClient.SqlDataReader over the result sets a batch returned from
// SQLite. Values come typed by the column's T-SQL type (see TSqlFunctions.FromSqlite); the typed
// getters also convert from the stored forms, so GetGuid, GetDateTime, GetBoolean, GetBytes and
// GetSqlBinary read what the stand-in wrote.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Globalization;

namespace System.Data.SqlClient
{
    public sealed class SqlDataReader : DbDataReader
    {
        private readonly List<TSqlResult> results;
        private readonly int recordsAffected;
        private readonly bool singleRow;
        private readonly SqlConnection closeConnection;
        private int result;
        private int row = -1;
        private bool closed;

        internal SqlDataReader(List<TSqlResult> results, int recordsAffected, CommandBehavior behavior, SqlConnection closeConnection)
        {
            this.results = (behavior & (CommandBehavior.SingleResult | CommandBehavior.SingleRow)) != 0 && results.Count > 1 ? results.GetRange(0, 1) : results;
            this.recordsAffected = recordsAffected;
            singleRow = (behavior & CommandBehavior.SingleRow) != 0;
            this.closeConnection = closeConnection;
        }

        private TSqlResult Current => result < results.Count ? results[result] : null;

        private object Raw(int ordinal)
        {
            if (closed) throw new InvalidOperationException("Invalid attempt to read when the reader is closed.");
            var current = Current;
            if (current == null || row < 0 || row >= current.Rows.Count)
                throw new InvalidOperationException("Invalid attempt to read when no data is present.");
            return current.Rows[row][ordinal];
        }

        private object Value(int ordinal)
        {
            var value = Raw(ordinal);
            if (value is DBNull)
                throw new SqlNullValueException("Data is Null. This method or property cannot be called on Null values.");
            return value;
        }

        public override bool Read()
        {
            var current = Current;
            if (closed || current == null || (singleRow && row >= 0)) return false;
            return ++row < current.Rows.Count;
        }

        public override bool NextResult()
        {
            if (closed || result >= results.Count) return false;
            result++;
            row = -1;
            return result < results.Count;
        }

        public override int FieldCount => Current?.Names.Length ?? 0;
        public override bool HasRows => Current?.Rows.Count > 0;
        public override bool IsClosed => closed;
        public override int RecordsAffected => recordsAffected;
        public override int Depth => 0;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override string GetName(int ordinal) => Current.Names[ordinal];
        public override string GetDataTypeName(int ordinal) => Current.Types[ordinal] ?? "sql_variant";
        public override Type GetFieldType(int ordinal) => Current.Rows.Find(r => !(r[ordinal] is DBNull))?[ordinal].GetType() ?? typeof(object);

        public override int GetOrdinal(string name)
        {
            var names = Current?.Names ?? Array.Empty<string>();
            var index = Array.FindIndex(names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            return index >= 0 ? index : throw new IndexOutOfRangeException(name);
        }

        public override bool IsDBNull(int ordinal) => Raw(ordinal) is DBNull;
        public override object GetValue(int ordinal) => Raw(ordinal);

        public override int GetValues(object[] values)
        {
            var count = Math.Min(values.Length, FieldCount);
            for (var i = 0; i < count; i++)
                values[i] = Raw(i);
            return count;
        }

        public override string GetString(int ordinal) => Value(ordinal) switch
        {
            string s => s,
            Guid g => g.ToString("D").ToUpperInvariant(),
            DateTime d => TSqlFunctions.Format(d),
            var v => Convert.ToString(v, CultureInfo.InvariantCulture),
        };

        public override Guid GetGuid(int ordinal) => Value(ordinal) is Guid g ? g : (Guid)TSqlFunctions.FromSqlite(Value(ordinal), "UNIQUEIDENTIFIER");
        public override DateTime GetDateTime(int ordinal) => TSqlFunctions.ToDateTime(Value(ordinal));
        public override bool GetBoolean(int ordinal) => Value(ordinal) is bool b ? b : TSqlFunctions.ToLong(Value(ordinal)) != 0;
        public override byte GetByte(int ordinal) => unchecked((byte)TSqlFunctions.ToLong(Value(ordinal)));
        public override short GetInt16(int ordinal) => unchecked((short)TSqlFunctions.ToLong(Value(ordinal)));
        public override int GetInt32(int ordinal) => unchecked((int)TSqlFunctions.ToLong(Value(ordinal)));
        public override long GetInt64(int ordinal) => TSqlFunctions.ToLong(Value(ordinal));
        public override double GetDouble(int ordinal) => Convert.ToDouble(Value(ordinal), CultureInfo.InvariantCulture);
        public override float GetFloat(int ordinal) => Convert.ToSingle(Value(ordinal), CultureInfo.InvariantCulture);
        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(Value(ordinal), CultureInfo.InvariantCulture);
        public override char GetChar(int ordinal) => GetString(ordinal)[0];

        public SqlBinary GetSqlBinary(int ordinal) => Raw(ordinal) is DBNull ? SqlBinary.Null : new SqlBinary(TSqlFunctions.ToBytes(Raw(ordinal)));

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            var bytes = TSqlFunctions.ToBytes(Value(ordinal));
            if (buffer == null) return bytes.Length;
            var count = (int)Math.Max(0, Math.Min(length, bytes.Length - dataOffset));
            Array.Copy(bytes, dataOffset, buffer, bufferOffset, count);
            return count;
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            var chars = GetString(ordinal).ToCharArray();
            if (buffer == null) return chars.Length;
            var count = (int)Math.Max(0, Math.Min(length, chars.Length - dataOffset));
            Array.Copy(chars, dataOffset, buffer, bufferOffset, count);
            return count;
        }

        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        public override void Close()
        {
            if (closed) return;
            closed = true;
            closeConnection?.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }
    }
}
