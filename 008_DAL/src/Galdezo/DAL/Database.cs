using System;
using System.Net;
using Galdezo.Cache;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Data;

namespace Galdezo.DAL
{
    /// <summary>
    /// Functions for data access layer.
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// This value is in seconds and matches the SqlCommand default, so the overloads that don't
        /// set a timeout behave the same.
        /// </summary>
        private const int DefaultTimeout = 30;

        /// <summary>
        /// Starts with no connection string. Connection must be set before the first query, or
        /// opening a connection fails.
        /// </summary>
        private static readonly DatabaseConnection _connection = new DatabaseConnection(null);

        /// <summary>
        /// Gets the database used in the connection used by the calling thread.
        /// </summary>
        public static string Name => _connection.Database;

        /// <summary>
        /// Gets the default connection.
        /// </summary>
        public static DatabaseConnection Default => _connection;

        /// <summary>
        /// Gets or sets the connection string for all calling threads.
        /// </summary>
        public static string Connection
        {
            get => _connection.ConnectionString;
            set => _connection.ConnectionString = value;
        }

        /// <summary>
        /// Gets or sets whether the connection string should be altered to support the various read-only, readable secondaries.
        /// </summary>
        public static bool ReadOnlyReplicaSupport
        {
            get => _connection.ReadOnlyReplicaSupport;
            set => _connection.ReadOnlyReplicaSupport = value;
        }

        /// <summary>
        /// Gets or sets global SQL credential to use when connecting.
        /// </summary>
        public static NetworkCredential Credential
        {
            get => _connection.Credential;
            set => _connection.Credential = value;
        }

        /// <summary>
        /// Gets the current transaction state for the calling thread.
        /// </summary>
        internal static Transaction TransactionState
        {
            get => _connection._transaction.Value;
            set => _connection._transaction.Value = value;
        }

        /// <summary>
        /// Begins a new database transaction.
        /// </summary>
        /// <returns>Transaction object.</returns>
        public static Transaction BeginTransaction()
        {
            return BeginTransaction(false);
        }

        /// <summary>
        /// Begins a new database transaction.
        /// </summary>
        /// <param name="autoCommit">Boolean indicating whether the commit should be automatically called.</param>
        /// <returns>Transaction object.</returns>
        public static Transaction BeginTransaction(bool autoCommit)
        {
            // A transaction already open in this flow is returned as is, and the autoCommit value
            // of a later call is ignored. The connection always uses ConnectionString, so
            // transactions never take the read-only replica string.
            if (_connection._transaction.Value == null)
                _connection._transaction.Value = new Transaction(new SqlConnection(_connection.ConnectionString, _connection._credential), autoCommit, IsolationLevel.ReadCommitted);

            return _connection._transaction.Value;
        }

        /// <summary>
        /// SequentialAccess is part of every behavior, so callers must read columns in ordinal
        /// order and read each column only once.
        /// </summary>
        private static CommandBehavior GetCommandBehavior(QueryHint hint)
        {
            switch (hint)
            {
                case QueryHint.SingleResultSet:
                    return CommandBehavior.SingleResult | CommandBehavior.SequentialAccess;

                case QueryHint.SingleRow:
                    // SingleRow lets the provider stop after the first row. Any further rows are
                    // not returned to the reader.
                    return CommandBehavior.SingleResult | CommandBehavior.SingleRow | CommandBehavior.SequentialAccess;

                case QueryHint.Default:
                default:
                    return CommandBehavior.SequentialAccess;
            }
        }

        /// <summary>
        /// Executes the specified query and gets a reader for the results.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>SqlDataReader or the results.</returns>
        public static SqlDataReader Query(string query, params SqlParameter[] parameters)
        {
            return Query(query, QueryHint.Default, QueryOptions.None, DefaultTimeout, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query and gets a reader for the results.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="hint">Hint to hopefully get a better result than the query optimizer delivers.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>SqlDataReader or the results.</returns>
        public static SqlDataReader Query(string query, QueryHint hint, params SqlParameter[] parameters)
        {
            return Query(query, hint, QueryOptions.None, DefaultTimeout, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query and gets a reader for the results.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="hint">Hint to hopefully get a better result than the query optimizer delivers.</param>
        /// <param name="timeout">Time in seconds to wait for a query to execute before timing out.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>SqlDataReader or the results.</returns>
        public static SqlDataReader Query(string query, QueryHint hint, int timeout, params SqlParameter[] parameters)
        {
            return Query(query, hint, QueryOptions.None, timeout, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query and gets a reader for the results.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="hint">Hint to hopefully get a better result than the query optimizer delivers.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>SqlDataReader or the results.</returns>
        public static SqlDataReader Query(string query, QueryHint hint, QueryOptions options, params SqlParameter[] parameters)
        {
            return Query(query, hint, options, DefaultTimeout, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query and gets a reader for the results.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="hint">Hint to hopefully get a better result than the query optimizer delivers.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="timeout">Time in seconds to wait for a query to execute before timing out.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>SqlDataReader or the results.</returns>
        public static SqlDataReader Query(string query, QueryHint hint, QueryOptions options, int timeout, params SqlParameter[] parameters)
        {
            return Query(query, hint, options, timeout, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query and gets a reader for the results.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="hint">Hint to hopefully get a better result than the query optimizer delivers.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="connectionInfo">Connection object for the MSSQL database.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>SqlDataReader or the results.</returns>
        public static SqlDataReader Query(string query, QueryHint hint, QueryOptions options, DatabaseConnection connectionInfo, params SqlParameter[] parameters)
        {
            return Query(query, hint, options, DefaultTimeout, connectionInfo, parameters);
        }

        /// <summary>
        /// Executes the specified query and gets a reader for the results.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="hint">Hint to hopefully get a better result than the query optimizer delivers.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="timeout">Time in seconds to wait for a query to execute before timing out.</param>
        /// <param name="connectionInfo">Connection object for the MSSQL database.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>SqlDataReader or the results.</returns>
        public static SqlDataReader Query(string query, QueryHint hint, QueryOptions options, int timeout, DatabaseConnection connectionInfo, params SqlParameter[] parameters)
        {
            return Query(query, hint, options, timeout, connectionInfo, (ICollection<SqlParameter>)parameters);
        }

        /// <summary>
        /// Executes the specified query and gets a reader for the results.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>SqlDataReader or the results.</returns>
        public static SqlDataReader Query(string query, ICollection<SqlParameter> parameters)
        {
            return Query(query, QueryHint.Default, QueryOptions.None, DefaultTimeout, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query and gets a reader for the results.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="hint">Hint to hopefully get a better result than the query optimizer delivers.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>SqlDataReader or the results.</returns>
        public static SqlDataReader Query(string query, QueryHint hint, ICollection<SqlParameter> parameters)
        {
            return Query(query, hint, QueryOptions.None, DefaultTimeout, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query and gets a reader for the results.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="hint">Hint to hopefully get a better result than the query optimizer delivers.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>SqlDataReader or the results.</returns>
        public static SqlDataReader Query(string query, QueryHint hint, QueryOptions options, ICollection<SqlParameter> parameters)
        {
            return Query(query, hint, options, DefaultTimeout, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query and gets a reader for the results.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="hint">Hint to hopefully get a better result than the query optimizer delivers.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="connectionInfo">Connection object for the MSSQL database.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>SqlDataReader or the results.</returns>
        public static SqlDataReader Query(string query, QueryHint hint, QueryOptions options, DatabaseConnection connectionInfo, ICollection<SqlParameter> parameters)
        {
            return Query(query, hint, options, DefaultTimeout, connectionInfo, parameters);
        }

        /// <summary>
        /// Executes the specified query and gets a reader for the results.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="hint">Hint to hopefully get a better result than the query optimizer delivers.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="timeout">Time in seconds to wait for a query to execute before timing out.</param>
        /// <param name="connectionInfo">Connection object for the MSSQL database.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>SqlDataReader or the results.</returns>
        public static SqlDataReader Query(string query, QueryHint hint, QueryOptions options, int timeout, DatabaseConnection connectionInfo, ICollection<SqlParameter> parameters)
        {
            try
            {
                SqlConnection connection;

                // Joins the flow's transaction unless BypassTransaction is set. This branch never
                // adds CloseConnection, because the Transaction owns the connection and must
                // outlive the reader.
                if ((options & QueryOptions.BypassTransaction) == QueryOptions.None && connectionInfo._transaction.Value != null)
                {
                    var command = new SqlCommand(query, connectionInfo.Transaction.SqlConnection, connectionInfo.Transaction.SqlTransaction) { CommandTimeout = timeout };
                    try
                    {
                        // A SqlParameter can belong to only one command at a time, so passing the
                        // same parameter objects to another call while this command holds them
                        // throws. A null collection throws here as well.
                        foreach (var parameter in parameters)
                            command.Parameters.Add(parameter);

                        return command.ExecuteReader(GetCommandBehavior(hint));
                    }
                    finally
                    {
                        // Disposing the command leaves the returned reader and the transaction's
                        // connection open.
                        command?.Dispose();
                    }
                }

                // Outside a transaction, each reader gets its own connection. GetConnectionString
                // picks the replica string only when both replica flags are set.
                connection = new SqlConnection(connectionInfo.GetConnectionString(options), connectionInfo._credential);
                try
                {
                    connection.Open();

                    using (var command = new SqlCommand(query, connection) { CommandTimeout = timeout })
                    {
                        foreach (var parameter in parameters)
                            command.Parameters.Add(parameter);

                        // CloseConnection ties the connection's life to the reader, so the caller must
                        // close or dispose the reader or the connection stays open.
                        return command.ExecuteReader(GetCommandBehavior(hint) | CommandBehavior.CloseConnection);
                    }
                }
                catch
                {
                    connection.Dispose();
                    throw;
                }
            }
            catch (SqlException ex)
            {
                // Only SqlException is translated. Other exceptions, such as a failed cast or an
                // invalid argument, pass through unchanged.
                throw RaiseException(ex);
            }
        }

        /// <summary>
        /// Executes the specified query and dumps the result/error in the background thread.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        public static void DeferExecute(string query, params SqlParameter[] parameters)
        {
            DeferExecute(query, QueryOptions.None, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query and dumps the result/error in the background thread.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        public static void DeferExecute(string query, ICollection<SqlParameter> parameters)
        {
            DeferExecute(query, QueryOptions.None, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query and dumps the result/error in the background thread.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        public static void DeferExecute(string query, QueryOptions options, params SqlParameter[] parameters)
        {
            DeferExecute(query, options, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query and dumps the result/error in the background thread.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        public static void DeferExecute(string query, QueryOptions options, ICollection<SqlParameter> parameters)
        {
            DeferExecute(query, options, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query and dumps the result/error in the background thread.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="connectionInfo">Connection info for the MSSQL database.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        public static void DeferExecute(string query, DatabaseConnection connectionInfo, params SqlParameter[] parameters)
        {
            DeferExecute(query, QueryOptions.None, connectionInfo, parameters);
        }

        /// <summary>
        /// Executes the specified query and dumps the result/error in the background thread.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="connectionInfo">Connection info for the MSSQL database.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        public static void DeferExecute(string query, DatabaseConnection connectionInfo, ICollection<SqlParameter> parameters)
        {
            DeferExecute(query, QueryOptions.None, connectionInfo, parameters);
        }

        /// <summary>
        /// Executes the specified query and dumps the result/error in the background thread.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="connectionInfo">Connection info for the MSSQL database.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        public static void DeferExecute(string query, QueryOptions options, DatabaseConnection connectionInfo, params SqlParameter[] parameters)
        {
            DeferExecute(query, options, connectionInfo, (ICollection<SqlParameter>)parameters);
        }

        /// <summary>
        /// Executes the specified query and dumps the result/error in the background thread.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="connectionInfo">Connection info for the MSSQL database.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        public static void DeferExecute(string query, QueryOptions options, DatabaseConnection connectionInfo, ICollection<SqlParameter> parameters)
        {
            // BypassTransaction is forced because the AsyncLocal transaction flows into Task.Run.
            // Without it, the background command could run on the caller's transaction after that
            // transaction has ended. The task is not kept, so its result and any exception are
            // never seen by the caller, and the timeout is always DefaultTimeout.
            Task.Run(() => Execute(query, options | QueryOptions.BypassTransaction, DefaultTimeout, connectionInfo, parameters));
        }

        /// <summary>
        /// Executes the specified query returning number of rows affected.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>Number of rows affected by this query.</returns>
        public static int Execute(string query, params SqlParameter[] parameters)
        {
            return Execute(query, QueryOptions.None, DefaultTimeout, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query returning number of rows affected.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>Number of rows affected by this query.</returns>
        public static int Execute(string query, QueryOptions options, params SqlParameter[] parameters)
        {
            return Execute(query, options, DefaultTimeout, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query returning number of rows affected.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>Number of rows affected by this query.</returns>
        public static int Execute(string query, ICollection<SqlParameter> parameters)
        {
            return Execute(query, QueryOptions.None, DefaultTimeout, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query returning number of rows affected.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>Number of rows affected by this query.</returns>
        public static int Execute(string query, QueryOptions options, ICollection<SqlParameter> parameters)
        {
            return Execute(query, options, DefaultTimeout, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query returning number of rows affected.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="timeout">Time in seconds to wait for a query to execute before timing out.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>Number of rows affected by this query.</returns>
        public static int Execute(string query, QueryOptions options, int timeout, params SqlParameter[] parameters)
        {
            return Execute(query, options, timeout, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query returning number of rows affected.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="timeout">Time in seconds to wait for a query to execute before timing out.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>Number of rows affected by this query.</returns>
        public static int Execute(string query, QueryOptions options, int timeout, ICollection<SqlParameter> parameters)
        {
            return Execute(query, options, timeout, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query returning number of rows affected.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="connectionInfo">Connection info for the MSSQL database.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>Number of rows affected by this query.</returns>
        public static int Execute(string query, QueryOptions options, DatabaseConnection connectionInfo, params SqlParameter[] parameters)
        {
            return Execute(query, options, DefaultTimeout, connectionInfo, parameters);
        }

        /// <summary>
        /// Executes the specified query returning number of rows affected.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="connectionInfo">Connection info for the MSSQL database.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>Number of rows affected by this query.</returns>
        public static int Execute(string query, QueryOptions options, DatabaseConnection connectionInfo, ICollection<SqlParameter> parameters)
        {
            return Execute(query, options, DefaultTimeout, connectionInfo, parameters);
        }

        /// <summary>
        /// Executes the specified query returning number of rows affected.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="timeout">Time in seconds to wait for a query to execute before timing out.</param>
        /// <param name="connectionInfo">Connection info for the MSSQL database.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>Number of rows affected by this query.</returns>
        public static int Execute(string query, QueryOptions options, int timeout, DatabaseConnection connectionInfo, params SqlParameter[] parameters)
        {
            return Execute(query, options, timeout, connectionInfo, (ICollection<SqlParameter>)parameters);
        }

        /// <summary>
        /// Executes the specified query returning number of rows affected.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="timeout">Time in seconds to wait for a query to execute before timing out.</param>
        /// <param name="connectionInfo">Connection info for the MSSQL database.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>Number of rows affected by this query.</returns>
        public static int Execute(string query, QueryOptions options, int timeout, DatabaseConnection connectionInfo, ICollection<SqlParameter> parameters)
        {
            try
            {
                int result;

                // Same routing rule as Query: the flow's transaction is used unless
                // BypassTransaction is set.
                if ((options & QueryOptions.BypassTransaction) == QueryOptions.None && connectionInfo._transaction.Value != null)
                {
                    var command = new SqlCommand(query, connectionInfo.Transaction.SqlConnection, connectionInfo.Transaction.SqlTransaction) { CommandTimeout = timeout };
                    try
                    {
                        foreach (var parameter in parameters)
                            command.Parameters.Add(parameter);

                        // For statements that report no row counts, such as those under SET
                        // NOCOUNT ON, ExecuteNonQuery returns -1, not 0.
                        return command.ExecuteNonQuery();
                    }
                    finally
                    {
                        command?.Dispose();
                    }
                }

                // The connection is disposed before the count is returned, so nothing stays open
                // after this call.
                using (var connection = new SqlConnection(connectionInfo.GetConnectionString(options), connectionInfo._credential))
                {
                    connection.Open();

                    using (var command = new SqlCommand(query, connection) { CommandTimeout = timeout })
                    {
                        foreach (var parameter in parameters)
                            command.Parameters.Add(parameter);

                        result = command.ExecuteNonQuery();
                    }
                }

                return result;
            }
            catch (SqlException ex)
            {
                throw RaiseException(ex);
            }
        }

        /// <summary>
        /// Executes the specified query returning the first column of the first row.
        /// </summary>
        /// <typeparam name="T">Type to convert the scalar value to.</typeparam>
        /// <param name="query">Query to be executed.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>Value of the first column of the first row.</returns>
        public static T ExecuteScalar<T>(string query, params SqlParameter[] parameters)
        {
            return ExecuteScalar<T>(query, QueryOptions.None, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query returning the first column of the first row.
        /// </summary>
        /// <typeparam name="T">Type to convert the scalar value to.</typeparam>
        /// <param name="query">Query to be executed.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>Value of the first column of the first row.</returns>
        public static T ExecuteScalar<T>(string query, QueryOptions options, params SqlParameter[] parameters)
        {
            return ExecuteScalar<T>(query, options, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query returning the first column of the first row.
        /// </summary>
        /// <typeparam name="T">Type to convert the scalar value to.</typeparam>
        /// <param name="query">Query to be executed.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="connectionInfo">Connection info for the MSSQL database.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>Value of the first column of the first row.</returns>
        public static T ExecuteScalar<T>(string query, QueryOptions options, DatabaseConnection connectionInfo, params SqlParameter[] parameters)
        {
            return ExecuteScalar<T>(query, options, connectionInfo, (ICollection<SqlParameter>)parameters);
        }

        /// <summary>
        /// Executes the specified query returning the first column of the first row.
        /// </summary>
        /// <typeparam name="T">Type to convert the scalar value to.</typeparam>
        /// <param name="query">Query to be executed.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>Value of the first column of the first row.</returns>
        public static T ExecuteScalar<T>(string query, ICollection<SqlParameter> parameters)
        {
            return ExecuteScalar<T>(query, QueryOptions.None, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query returning the first column of the first row.
        /// </summary>
        /// <typeparam name="T">Type to convert the scalar value to.</typeparam>
        /// <param name="query">Query to be executed.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>Value of the first column of the first row.</returns>
        public static T ExecuteScalar<T>(string query, QueryOptions options, ICollection<SqlParameter> parameters)
        {
            return ExecuteScalar<T>(query, options, _connection, parameters);
        }

        /// <summary>
        /// Executes the specified query returning the first column of the first row.
        /// </summary>
        /// <typeparam name="T">Type to convert the scalar value to.</typeparam>
        /// <param name="query">Query to be executed.</param>
        /// <param name="options">Options to query configuration for such things as intent and replica.</param>
        /// <param name="connectionInfo">Connection info for the MSSQL database.</param>
        /// <param name="parameters">Parameters to be set in the query.</param>
        /// <returns>Value of the first column of the first row.</returns>
        public static T ExecuteScalar<T>(string query, QueryOptions options, DatabaseConnection connectionInfo, ICollection<SqlParameter> parameters)
        {
            try
            {
                object result;

                if ((options & QueryOptions.BypassTransaction) == QueryOptions.None && connectionInfo._transaction.Value != null)
                {
                    // No CommandTimeout is set here, so scalar lookups always use the SqlCommand
                    // default of 30 seconds.
                    using (var command = new SqlCommand(query, connectionInfo.Transaction.SqlConnection, connectionInfo.Transaction.SqlTransaction))
                    {
                        foreach (var parameter in parameters)
                            command.Parameters.Add(parameter);

                        // ExecuteScalar returns null when there are no rows and DBNull when the
                        // first column is NULL. Both become null before the cast.
                        result = command.ExecuteScalar();
                        // Casting null to a non-nullable value type T throws, so callers expecting
                        // a possible NULL or empty result should ask for a nullable or reference
                        // type.
                        return (T)(result is DBNull ? null : result);
                    }
                }

                using (var connection = new SqlConnection(connectionInfo.GetConnectionString(options), connectionInfo._credential))
                {
                    connection.Open();

                    using (var command = new SqlCommand(query, connection))
                    {
                        foreach (var parameter in parameters)
                            command.Parameters.Add(parameter);

                        result = command.ExecuteScalar();
                    }
                }

                // The cast is done after the connection is disposed. A type mismatch surfaces as
                // InvalidCastException, which the catch below does not translate.
                return (T)(result is DBNull ? null : result);
            }
            catch (SqlException ex)
            {
                throw RaiseException(ex);
            }
        }

        /// <summary>
        /// Raises an exception for the DAL based on Mssql specific error.
        /// </summary>
        /// <param name="ex">Exception from Mssql.</param>
        /// <returns>DalException child for better handling.</returns>
        public static DalException RaiseException(SqlException ex)
        {
            // These are SQL Server error numbers. Any number not listed becomes
            // DalUnexpectedException, which keeps the original message and exception.
            switch (ex.Number)
            {
                case 547: // FK Constraint
                    return new DalReferencedException(ex.Message, ex);
                case 2627: // Unique Constraint
                case 2601: // Unique Index
                    return new DalDuplicateException(ex.Message, ex);
                default:
                    return new DalUnexpectedException(ex.Message, ex);
            }
        }
    }
}
