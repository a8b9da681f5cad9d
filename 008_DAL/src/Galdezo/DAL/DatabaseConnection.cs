/*
 * Holds a connection string in two forms: the string as given, and a copy with read-only
 * application intent that is used only while replica support is on. It also holds the credential
 * and a per-async-flow transaction. GetConnectionString hands out the read-only form only when a
 * query sets both PreferSecondaryReplica and ReadOnly. The constructor sets ConnectionString
 * before Credential, and a string the builder cannot parse turns replica support off.
 */
using System.Net;
using System.Threading;
using System.Data.SqlClient;

namespace Galdezo.DAL
{
    /// <summary>
    /// Contains information required to connect to Galdezo database.
    /// </summary>
    public class DatabaseConnection
    {
        private bool _readOnlyReplicaSupport;
        private string _connection;
        private string _connectionActual;

        internal SqlCredential _credential;

        /// <summary>
        /// AsyncLocal gives each async flow its own transaction, so a transaction opened in one
        /// flow is not seen by callers in another.
        /// </summary>
        internal readonly AsyncLocal<Transaction> _transaction = new AsyncLocal<Transaction>();

        internal string _database;

        public string Database => _database;

        public Transaction Transaction => _transaction.Value;

        public bool ReadOnlyReplicaSupport
        {
            get => _readOnlyReplicaSupport;
            set
            {
                if (_readOnlyReplicaSupport == value)
                    return;

                _readOnlyReplicaSupport = value;

                if (value)
                {
                    // Rebuilt from the stored string each time support is switched on, so the
                    // read-only form matches the current ConnectionString.
                    var builder = new SqlConnectionStringBuilder(_connection)
                    {
                        ApplicationIntent = ApplicationIntent.ReadOnly
                    };

                    _connectionActual = builder.ConnectionString;
                }
                else
                {
                    _connectionActual = _connection;
                }
            }
        }

        public string ConnectionString
        {
            get => _connection;
            set
            {
                try
                {
                    var builder = new SqlConnectionStringBuilder(value)
                    {
                        ApplicationIntent = ApplicationIntent.ReadOnly
                    };

                    // The builder is parsed even when replica support is off, because
                    // InitialCatalog supplies the database name.
                    _connectionActual = _readOnlyReplicaSupport ? builder.ConnectionString : value;

                    _database = builder.InitialCatalog;
                }
                catch
                {
                    // A string the builder rejects is still stored unchanged, with no database
                    // name and replica support off.
                    _readOnlyReplicaSupport = false;
                    _connectionActual = value;
                    _database = null;
                }

                _connection = value;
            }
        }

        public NetworkCredential Credential
        {
            // Builds a new NetworkCredential on each get from the stored SqlCredential.
            get => _credential == null ? null : new NetworkCredential(_credential.UserId, _credential.Password);
            set
            {
                if (value != null)
                {
                    var password = value.SecurePassword;
                    // SqlCredential requires a read-only SecureString password.
                    password.MakeReadOnly();

                    _credential = new SqlCredential(value.UserName, password);
                }
                else
                {
                    _credential = null;
                }
            }
        }

        /// <summary>
        /// Constructs a new DatabaseConnection class.
        /// </summary>
        /// <param name="connectionString">Connection string of the database.</param>
        public DatabaseConnection(string connectionString)
            : this(connectionString, (NetworkCredential)null)
        {
        }

        /// <summary>
        /// Constructs a new DatabaseConnection class.
        /// </summary>
        /// <param name="connectionString">Connection string of the database.</param>
        /// <param name="credential">Set credientals to use to connect to the database.</param>
        public DatabaseConnection(string connectionString, NetworkCredential credential)
        {
            ConnectionString = connectionString;
            Credential = credential;
        }
        internal string GetConnectionString(QueryOptions options)
        {
            // Both flags must be set. ReadOnly alone returns the plain string. ReadOnly |
            // PreferSecondaryReplica returns the read-only form, which equals the plain string
            // when replica support is off.
            return (options & (QueryOptions.PreferSecondaryReplica | QueryOptions.ReadOnly)) == (QueryOptions.PreferSecondaryReplica | QueryOptions.ReadOnly)
                ? _connectionActual
                : _connection;
        }
    }
}
