// Stand-in for Microsoft.SqlServer.Server.SqlMetaData and SqlDataRecord: the rows of a
// table-valued parameter. The stand-in hands such rows to SQLite as JSON (see TSqlBatch).
using System;
using System.Data;

namespace Microsoft.SqlServer.Server
{
    public sealed class SqlMetaData
    {
        public string Name { get; }

        public SqlDbType SqlDbType { get; }

        public long MaxLength { get; }

        public SqlMetaData(string name, SqlDbType dbType)
            : this(name, dbType, 0) { }

        public SqlMetaData(string name, SqlDbType dbType, long maxLength)
        {
            Name = name;
            SqlDbType = dbType;
            MaxLength = maxLength;
        }
    }

    public class SqlDataRecord
    {
        private readonly SqlMetaData[] metaData;
        private readonly object[] values;

        public SqlDataRecord(params SqlMetaData[] metaData)
        {
            this.metaData = metaData;
            values = new object[metaData.Length];
            for (var i = 0; i < values.Length; i++)
                values[i] = DBNull.Value;
        }

        public int FieldCount => values.Length;

        public string GetName(int ordinal) => metaData[ordinal].Name;

        public object GetValue(int ordinal) => values[ordinal];

        public void SetGuid(int ordinal, Guid value) => values[ordinal] = value;

        public void SetString(int ordinal, string value) => values[ordinal] = (object)value ?? DBNull.Value;

        public void SetByte(int ordinal, byte value) => values[ordinal] = value;

        public void SetBoolean(int ordinal, bool value) => values[ordinal] = value;
    }
}
