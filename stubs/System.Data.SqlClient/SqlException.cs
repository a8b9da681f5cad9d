// Stand-in for System.Data.SqlClient.SqlException: carries a SQL Server error number made from
// the SQLite error it wraps (547 reference/check, 2601 unique index, 2627 primary key, 515 NULL,
// 208 missing object, 207 missing column, 102 syntax, 50000 RAISERROR and the rest).
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlException : DbException
    {
        private readonly int number;

        public int Number => number;

        public override int ErrorCode => number;

        internal SqlException(int number, string message, Exception inner = null)
            : base(message, inner)
        {
            this.number = number;
        }

        internal static SqlException From(SqliteException ex)
        {
            var message = ex.Message;
            switch (ex.SqliteExtendedErrorCode)
            {
                case 1555: // SQLITE_CONSTRAINT_PRIMARYKEY
                case 2579: // SQLITE_CONSTRAINT_ROWID
                    return new SqlException(2627, "Violation of PRIMARY KEY constraint. " + message, ex);
                case 2067: // SQLITE_CONSTRAINT_UNIQUE
                    return new SqlException(2601, "Cannot insert duplicate key row. " + message, ex);
                case 787:  // SQLITE_CONSTRAINT_FOREIGNKEY
                case 275:  // SQLITE_CONSTRAINT_CHECK
                    return new SqlException(547, "The statement conflicted with a constraint. " + message, ex);
                case 1299: // SQLITE_CONSTRAINT_NOTNULL
                    return new SqlException(515, "Cannot insert the value NULL. " + message, ex);
            }
            if (message.Contains("no such table") || message.Contains("no such function") || message.Contains("unknown database"))
                return new SqlException(208, "Invalid object name. " + message, ex);
            if (message.Contains("no such column"))
                return new SqlException(207, "Invalid column name. " + message, ex);
            if (message.Contains("syntax error"))
                return new SqlException(102, "Incorrect syntax. " + message, ex);
            return new SqlException(50000, message, ex);
        }
    }
}
