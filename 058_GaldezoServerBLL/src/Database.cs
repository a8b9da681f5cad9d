/*
 * Sets up the server's process-wide database state and file storage, then exposes it through
 * static properties. Initialize must run first: it points the data layer at the configured
 * connection, optionally attaches a credential, retries loading the system record, and then
 * records the system, insights and server ID. InitializeStorage depends on that state, because it
 * reads its settings from the current server, which is looked up through System and ServerID. It
 * picks Azure storage or falls back to local disk. Initialize sets the connection before any check
 * can fail, while System, Insights, ServerID and Storage are assigned only after every step before
 * them has succeeded.
 */
using System;
using System.Net;
using System.Threading;
using Galdezo.DAL;
using Galdezo.Server.Config;
using Galdezo.Server.DAL;
using Galdezo.Cache;
using Galdezo.AzureStorage;
using Galdezo.Logger;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Rest.Model;

namespace Galdezo.Server.BLL
{
    public static class Database
    {
        /// <summary>
        /// Names of the values the server keeps in sessions and settings.
        /// </summary>
        internal static class Constants
        {
            /// <summary>Prefix of the session value that marks a refresh token as issued.</summary>
            internal const string NONCE_PREFIX = "refresh:";

            /// <summary>The zone setting: the external report service is on.</summary>
            internal const string REPORTING_ENABLED = "Server/Reporting/Enabled";

            /// <summary>The zone setting: the token the external report service calls back with.</summary>
            internal const string REPORTING_TOKEN = "Server/Reporting/Token";
        }

        #region Delegates

        /// <summary>
        /// Callback signature stored in ReloadWebServer; it takes no arguments and returns nothing.
        /// </summary>
        public delegate void ReloadWebServerDecl();

        #endregion

        #region Constructors

        public static void Initialize()
        {
            // A non-null connection means Initialize already ran, so a second call is refused and
            // the connection is configured only once.
            if (Galdezo.DAL.Database.Connection != null)
            {
                throw new InvalidOperationException("Server Database is already initialized. Nice try");
            }

            // Config Database Connection
            Galdezo.DAL.Database.Connection = Galdezo.Server.Config.Configuration.ConnectionString;
            Galdezo.DAL.Database.ReadOnlyReplicaSupport = Configuration.ReadOnlyReplicaSupport;
            

            // Setup Credential
            try
            {
                // Credential errors, such as a failing decryption, are logged as a warning and not
                // rethrown, so initialization goes on without a credential attached.
                Configuration.ConfigCredential credential = Configuration.ConnectionCredential;
                // A missing credential or one with an empty user name attaches nothing.
                if ((credential != null) && (!String.IsNullOrEmpty(credential.UserName)))
                {
                    // A password marked Encrypted is decrypted first; otherwise it is used as
                    // stored.
                    Galdezo.DAL.Database.Credential = new NetworkCredential(credential.UserName, credential.Encrypted ? Encryption.Decrypt(credential.Password, false) : credential.Password);
                }
            }
            catch (Exception e)
            {
                LogManager.Write(LogLevel.Warning, "Database::Initialize [Initializing Database Credential]\r\n{0}", e.ToString());
            }

            // Get System Object
            DAL.System system = null;
            // Allows up to five attempts. A successful Get breaks out before the counter is
            // decremented, so only five failures in a row bring it to zero. Example: failures on
            // attempts 1 to 4 and success on attempt 5 leave the counter at 1, while five failures
            // step it 5, 4, 3, 2, 1, 0 and reach the throw below.
            int connectionRequestCount = 5;
            do
            {
                try
                {
                    // The system record is read with caching bypassed, and any exception is logged
                    // and counted as a failed attempt.
                    system = DAL.Systems.Get(Configuration.SystemID, CacheBehavior.Bypass);
                    break;
                }
                catch (Exception e2)
                {
                    LogManager.Write(LogLevel.Warning, e2.ToString());
                }

                // Wait 10 Seconds before retry
                if (connectionRequestCount > 1)
                {
                    // The wait is skipped after the last attempt, so five failures cost four
                    // 10-second waits, about 40 seconds, before the exception.
                    Thread.Sleep(10000);
                }
                
            } while (--connectionRequestCount > 0);

            // Check DB Connection
            if (connectionRequestCount == 0)
            {
                throw new InvalidOperationException("Database::Initialize [Connecting Database Failed]");
            }

            // System Assigned
            if (system == null)
            {
                // Get can return null without throwing; that case is reported separately from a
                // database that could not be reached.
                throw new InvalidOperationException("BLL.Database::Initialize [Obtaining Database System Failed]");
            }

            // Server Assigned
            System = new System(system);
            // Insights takes Configuration.ServerID directly, so it does not depend on ServerID,
            // which is assigned on the next line.
            Insights = EntityInsights.Instance<ServerInsights>(Configuration.ServerID);
            ServerID = Configuration.ServerID;
        }

        public static void InitializeStorage()
        {
            // Stays null unless an Azure storage object is built; every path that leaves it null
            // ends on local disk.
            Storage storage = null;

            // Check for Azure Operation (with Backup Fail-Safe)
            ServerPrimary serverPrimary = Server as ServerPrimary;
            // Only a primary server reads storage settings; any other server goes straight to
            // local disk.
            if (serverPrimary != null)
            {
                // Settings are read inside a bypass scope, and each GetValue also passes Bypass,
                // so these reads do not come from a cached copy.
                using (new CacheScope(CacheBehavior.Bypass, CacheAccess.Read))
                {
                    // Create Microsoft Azure Storage
                    if (serverPrimary.Settings.GetValue<string>(ConfigASShell.STORAGE_PROVIDER, CacheBehavior.Bypass).ToLower() == ConfigASShell.STORAGE_PROVIDER_AZURE)
                    {
                        LogManager.Write(LogLevel.Info, "Database::InitializeStorage [Azure Direct Access Backup Disabled]");
                        
                        // Get Azure Variables
                        DirectStorageAccess   backup       = serverPrimary.Settings.GetValue<DirectStorageAccess>(ConfigASShell.STORAGE_BACKUP, CacheBehavior.Bypass);
                        string                key          = serverPrimary.Settings.GetValue<string>             (ConfigASShell.STORAGE_KEY,    CacheBehavior.Bypass);
                        BlobService.AccessTier accessTier  = serverPrimary.Settings.GetValue<BlobService.AccessTier>(ConfigASShell.STORAGE_TIERACCESS,		CacheBehavior.Bypass);

                        // Azure Account Setup
                        string        accountMode   = serverPrimary.Settings.GetValue<string>(ConfigASShell.STORAGE_ACCOUNTMODE, CacheBehavior.Bypass);
                        string        accountName   = serverPrimary.Settings.GetValue<string>(ConfigASShell.STORAGE_NAME,        CacheBehavior.Bypass);
                        string        path          = serverPrimary.Settings.GetValue<string>(ConfigASShell.STORAGE_PATH,        CacheBehavior.Bypass);

                        // Account mode is matched case-insensitively. Public mode builds the Azure
                        // storage from the public ID, and private mode from the custom ID and app
                        // ID. Both share the key, access tier, backup mode, account name and path.
                        if (accountMode.Equals(Galdezo.Server.Config.Configuration.STORAGE_ACCOUNTMODE_PUBLIC, StringComparison.OrdinalIgnoreCase))
                        {
                            storage = new AzureStorage(serverPrimary.Settings.GetValue<string>(ConfigASShell.STORAGE_PUBLICID, CacheBehavior.Bypass), key, accessTier, backup, accountName, path);
                        }
                        else if (accountMode.Equals(Galdezo.Server.Config.Configuration.STORAGE_ACCOUNTMODE_PRIVATE, StringComparison.OrdinalIgnoreCase))
                        {
                            string   cid = serverPrimary.Settings.GetValue<string>(ConfigASShell.STORAGE_CUSTOMID, CacheBehavior.Bypass);
                            string   aid = serverPrimary.Settings.GetValue<string>(ConfigASShell.STORAGE_APPID,    CacheBehavior.Bypass);
                            storage = new AzureStorage(cid, aid, key, accessTier, backup, accountName, path);
                        }
                        else
                        {
                            // An unsupported mode is only logged; storage stays null and the
                            // fallback below selects local disk.
                            LogManager.Write(LogLevel.Error, "Database::InitializeStorage [Azure Storage Account Mode is not Supported]");
                        }
                    }
                }
            }

            // Fallback on System Disk Storage 
            if (storage == null)
            {
                LogManager.Write(LogLevel.Info, "Database::InitializeStorage [System Disk Storage Enabled]");
                storage = new LocalStorage();
            }

            // Direct Storage Access
            if (storage.DirectAccess != DirectStorageAccess.Disabled)
            {
                // DirectAccess is checked on whichever storage was chosen, local disk included,
                // and only modes other than Disabled are logged.
                LogManager.Write(LogLevel.Info, "Database::InitializeStorage [{0} Storage Backup Enabled]", storage.DirectAccess);
            }

            // Assign Storage
            Storage = storage;
        }

        #endregion

        #region Methods

        #endregion

        #region Properties

        public static ReloadWebServerDecl  ReloadWebServer   { get; set; }
        /// <summary>
        /// Resolved on every read from System.Servers with the current context's elevated form, or
        /// null when there is no current context; it needs System, which Initialize sets.
        /// </summary>
        public static Server               Server            { get { return System.Servers.Get(EnvironmentContext.Current?.Elevated, ServerID); } }
        public static ServerInsights       Insights          { get; private set; }
        /// <summary>
        /// Queried on every read with default caching rather than stored.
        /// </summary>
        public static int                  Schema            { get { return DAL.Schema.Get(CacheBehavior.Default); } }
        public static string               Name              { get { return Galdezo.DAL.Database.Name; } }
        public static Guid                 ServerID          { get; private set; }
        /// <summary>
        /// Taken once from this assembly's version when the class is initialized.
        /// </summary>
        private static Version             _ServerVersion    = typeof(Database).Assembly.GetName().Version;
        public static Version              ServerVersion     { get { return _ServerVersion; } private set { _ServerVersion = value; } }
        public static System               System            { get; private set; }
        private static readonly RestModel  _Model            = new RestModel();
        /// <summary>
        /// A single RestModel instance shared by every caller.
        /// </summary>
        public static RestModel            Model             { get { return _Model; } }
        public static Storage              Storage           { get; private set; }
        
        #endregion
    }
}
