// Stand-in for System.Data.SqlClient.SqlCommand: runs its T-SQL batch on the connection's
// SQLite file through TSqlBatch. The rows of every result set are read at once, so the reader
// holds them after the batch has run.
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlCommand : IDisposable
    {
        public string CommandText { get; set; }

        public int CommandTimeout { get; set; } = 30;

        public SqlConnection Connection { get; set; }

        public SqlTransaction Transaction { get; set; }

        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }

        public SqlCommand(string cmdText, SqlConnection connection, SqlTransaction transaction)
            : this(cmdText, connection)
        {
            Transaction = transaction;
        }

        private TSqlBatch Run()
        {
            if (Connection == null || Connection.State != ConnectionState.Open)
                throw new InvalidOperationException("The command needs an open connection.");
            if (string.IsNullOrWhiteSpace(CommandText))
                throw new InvalidOperationException("The CommandText property has not been initialized.");
            if (Connection.Transaction != Transaction)
                throw new InvalidOperationException("The command must have the transaction of its connection, when the connection has a pending local transaction.");

            var batch = new TSqlBatch(Connection, Transaction?.Inner, CommandTimeout, Parameters);
            try
            {
                batch.Run(CommandText);
            }
            catch (SqliteException ex)
            {
                throw SqlException.From(ex);
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("parameters"))
            {
                // Microsoft.Data.Sqlite: "Must add values for the following parameters: ..."
                throw new SqlException(137, "Must declare the scalar variable. " + ex.Message, ex);
            }
            return batch;
        }

        public SqlDataReader ExecuteReader(CommandBehavior behavior)
        {
            var batch = Run();
            return new SqlDataReader(batch.Results, batch.RecordsAffected, behavior, (behavior & CommandBehavior.CloseConnection) != 0 ? Connection : null);
        }

        public int ExecuteNonQuery() => Run().RecordsAffected;

        public object ExecuteScalar()
        {
            var results = Run().Results;
            return results.Count > 0 && results[0].Rows.Count > 0 ? results[0].Rows[0][0] : null;
        }

        public void Dispose() { }
    }
}
