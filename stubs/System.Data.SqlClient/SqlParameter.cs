// Stand-in for System.Data.SqlClient.SqlParameter and SqlParameterCollection. Names are taken
// with or without the leading '@', as SQL Server does; a Structured parameter is a table-valued
// parameter whose Value is a DataTable or IEnumerable<SqlDataRecord>.
using System.Collections;
using System.Collections.Generic;

namespace System.Data.SqlClient
{
    public sealed class SqlParameter
    {
        private string name = "";

        public string ParameterName
        {
            get => name;
            set => name = value ?? "";
        }

        public object Value { get; set; }

        public SqlDbType SqlDbType { get; set; } = SqlDbType.NVarChar;

        public string TypeName { get; set; } = "";

        internal SqlParameterCollection Owner;

        public SqlParameter() { }

        public SqlParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public SqlParameter(string parameterName, SqlDbType dbType)
        {
            ParameterName = parameterName;
            SqlDbType = dbType;
        }

        /// <summary>The name with its '@', the form the batch uses.</summary>
        internal string Key => name.StartsWith("@") ? name : "@" + name;

        public override string ToString() => name;
    }

    public sealed class SqlParameterCollection : IEnumerable<SqlParameter>
    {
        private readonly List<SqlParameter> items = new List<SqlParameter>();

        public int Count => items.Count;

        public SqlParameter Add(SqlParameter value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            if (value.Owner != null)
                throw new ArgumentException("The SqlParameter is already contained by another SqlParameterCollection.");
            value.Owner = this;
            items.Add(value);
            return value;
        }

        public IEnumerator<SqlParameter> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
