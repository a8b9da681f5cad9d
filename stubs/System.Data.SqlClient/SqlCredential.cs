// Stand-in for System.Data.SqlClient.SqlCredential and SqlConnectionStringBuilder. SQLite has no
// sign-in, so the credential is only kept; the builder parses SQL Server connection strings.
using System.Data.Common;
using System.Security;

namespace System.Data.SqlClient
{
    public sealed class SqlCredential
    {
        public string UserId { get; }

        public SecureString Password { get; }

        public SqlCredential(string userId, SecureString password)
        {
            if (password == null || !password.IsReadOnly())
                throw new ArgumentException("The password must be a read-only SecureString.", nameof(password));
            UserId = userId;
            Password = password;
        }
    }

    public enum ApplicationIntent
    {
        ReadWrite = 0,
        ReadOnly = 1,
    }

    public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString ?? "";
        }

        private string Get(params string[] keys)
        {
            foreach (var key in keys)
                if (TryGetValue(key, out var value))
                    return Convert.ToString(value);
            return "";
        }

        private void Set(string value, params string[] keys)
        {
            foreach (var key in keys)
                Remove(key);
            this[keys[0]] = value;
        }

        public string InitialCatalog => Get("Initial Catalog", "Database");

        /// <summary>The SQLite file the stand-in opens (see SqlConnection.DatabaseFile).</summary>
        public string AttachDBFilename => Get("AttachDbFilename", "Extended Properties", "Initial File Name");

        /// <summary>Stand-in only: script files run on a new database (see SqlConnection).</summary>
        public string[] InitialScripts => Get("Initial Scripts").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        public ApplicationIntent ApplicationIntent
        {
            get => Get("ApplicationIntent", "Application Intent").Equals("ReadOnly", StringComparison.OrdinalIgnoreCase) ? ApplicationIntent.ReadOnly : ApplicationIntent.ReadWrite;
            set => Set(value.ToString(), "ApplicationIntent", "Application Intent");
        }
    }
}
