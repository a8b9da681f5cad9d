using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace Galdezo.Json.Db
{
    /// <summary>
    /// A database that serializes it's data to a persistent backing store
    /// that allows for ACID transactions, indexing, and associative arrays
    /// for working with JSON serializable objects.
    /// </summary>
    public class JsonDatabase : JsonTransactionBase
    {
        /// <summary>
        /// The current version of the database format, for the filesystem layout.
        /// </summary>
        private const int FORMAT_VERSION = 0;

        /// <summary>
        /// A value indicating whether or not to compress the data.
        /// </summary>
        private readonly bool m_Compress;

        /// <summary>
        /// A thread-static active transaction in effect for the current thread.
        /// </summary>
        [ThreadStatic]
        private static JsonTransaction s_ActiveTransaction = null;

        /// <summary>
        /// Gets access to the thread static transaction data, for internal management purposes.
        /// </summary>
        internal JsonTransaction Transaction
        {
            get { return s_ActiveTransaction; }
            set { s_ActiveTransaction = value; }
        }

        /// <summary>
        /// The backing store used to implement standard transactional persistance.
        /// </summary>
        private readonly JsonTransactionLog m_Log;
        /// <summary>
        /// The lock object which provides ACID data protection.
        /// </summary>
        private readonly ReaderWriterLockSlim m_Lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// The name of the filename that this database is serialized to on completion.
        /// </summary>
        private readonly string m_Filename;
        /// <summary>
        /// The file name that the uncommitted data will be saved.
        /// </summary>
        private readonly string m_Alternate;

        /// <summary>
        /// The known collections that this database contains.
        /// </summary>
        private Dictionary<string, JsonCollectionStore> m_Collections = new Dictionary<string, JsonCollectionStore>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gets the filename that this database serializes to on completion.
        /// </summary>
        public string Filename { get { return m_Filename; } }

        /// <summary>
        /// Gets a value indicating whether or not the database file exists on the disk.
        /// </summary>
        public bool Exists { get { return File.Exists(m_Filename); } }

        /// <summary>
        /// Handles the creation of a file of the database, the data file or its journal.
        /// </summary>
        public delegate void FileCreatedEventHandler(object sender, FileCreatedEventArgs e);

        /// <summary>
        /// Occurs when a file of the database has been created, so its access can be set.
        /// </summary>
        public event FileCreatedEventHandler FileCreated;

        /// <summary>
        /// The arguments of <see cref="FileCreated"/>.
        /// </summary>
        public sealed class FileCreatedEventArgs : EventArgs
        {
            /// <summary>
            /// Gets the path of the created file.
            /// </summary>
            public string Path { get; }

            internal FileCreatedEventArgs(string path)
            {
                Path = path;
            }
        }

        private void OnFileCreated(string path)
        {
            FileCreated?.Invoke(this, new FileCreatedEventArgs(path));
        }

        internal static JsonObjectContract ObjectContract = new JsonObjectContract()
        {
            DictionaryFormat = DictionaryFormat.Object,
            MemberSerialization = MemberSerialization.OptOut,
            CallConstructor = CallConstructor.IfAvailable
        };

        /// <summary>
        /// Initializes a JSON database that serializes to a given file and optionally uses
        /// a specified encryption key, to encrypt / decrypt the database contents.
        /// </summary>
        /// <param name="filename">The filename to serialize the database to.</param>
        /// <param name="compress">A value indicating whether the database should be GZip compressed.</param>
        /// <param name="key">The cryptographic encryption key used for encrypting the data.</param>
        public JsonDatabase(string filename, bool compress = true, string key = null)
        {
            this.m_Filename = filename;
            this.m_Alternate = filename + ".hx";
            this.m_Compress = compress;

            JsonSerializer.Optimize(typeof(JsonDatabaseData), true, ObjectContract);

            this.m_Log = new JsonTransactionLog(filename + ".log", key, OnFileCreated);
        }

        /// <summary>
        /// Begins a transaction on the current database.
        /// </summary>
        /// <param name="autoCommit">A value indicating whether to auto-commit the transaction.</param>
        /// <returns>A database transaction object representing the created transaction.</returns>
        public JsonTransaction BeginTransaction(bool autoCommit = true)
        {
            s_ActiveTransaction = new JsonTransaction(this, autoCommit);
            m_Lock.EnterWriteLock();
            return s_ActiveTransaction;
        }

        internal void CommitTransaction(JsonTransaction transaction)
        {
            JsonTransaction expected = s_ActiveTransaction;
            if (transaction != expected || s_ActiveTransaction == null)
                throw new InvalidDataException();

            JsonTransaction current = s_ActiveTransaction;
            s_ActiveTransaction = current.Parent as JsonTransaction;

            try
            {
                if (s_ActiveTransaction != null)
                {
                    s_ActiveTransaction.Commit(transaction.Actions.ToArray());
                }
                else
                {
                    Commit(transaction.Actions.ToArray());
                }
            }
            finally
            {
                m_Lock.ExitWriteLock();
            }
        }

        internal void RollbackTransaction(JsonTransaction transaction)
        {
            JsonTransaction expected = s_ActiveTransaction;
            if (transaction != expected || s_ActiveTransaction == null)
                throw new InvalidDataException();

            s_ActiveTransaction = s_ActiveTransaction.Parent as JsonTransaction;
            m_Lock.ExitWriteLock();
        }

        internal void EnqueueTransactionAction(JsonTransactionAction action)
        {
            JsonTransaction transaction = s_ActiveTransaction;
            if (transaction != null)
            {
                transaction.Add(action);
                return;
            }

            using (JsonTransaction autocommit = BeginTransaction())
            {
                autocommit.Add(action);
            }
        }

        internal void EnqueueTransactionActions(params JsonTransactionAction[] actions)
        {
            JsonTransaction transaction = s_ActiveTransaction;
            if (transaction != null)
            {
                foreach (JsonTransactionAction action in actions)
                    transaction.Add(action);
                return;
            }

            using (JsonTransaction autocommit = BeginTransaction())
            {
                foreach (JsonTransactionAction action in actions)
                    autocommit.Add(action);
            }
        }

        internal void DropCollection(string name)
        {
            m_Collections.Remove(name);
        }

        /// <summary>
        /// Writes every collection to the database file and empties the journal of the
        /// transactions that the file now holds.
        /// </summary>
        public void TruncateJournal()
        {
            m_Lock.EnterWriteLock();
            try
            {
                WriteDataFile();
            }
            finally
            {
                m_Lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Replaces the database file, by way of the alternate file, with the collections as they are now.
        /// </summary>
        private void WriteDataFile()
        {
            Stream baseStream = new FileStream(m_Alternate, FileMode.Create, FileAccess.Write);
            if (m_Compress)
                baseStream = new GZipStream(baseStream, CompressionMode.Compress, false);
            using (Stream stream = baseStream)
            {
                JsonDatabaseData data = new JsonDatabaseData()
                {
                    version = FORMAT_VERSION
                };
                foreach (var pair in m_Collections)
                {
                    data.collections.Add(pair.Value.ToData());
                }
                JsonSerializer.ToStream(data, stream, ObjectContract);
            }
            if (File.Exists(m_Filename))
                File.Delete(m_Filename);
            m_Log.Clear();
            File.Move(m_Alternate, m_Filename);
            OnFileCreated(m_Filename);
        }

        /// <summary>
        /// Begins the document store processing, searching for outstanding committed transactions
        /// to apply to the store before returning control to the caller.
        /// </summary>
        public void Start()
        {
            Stream baseStream = null;

            m_Lock.EnterWriteLock();
            try
            {
                if (m_Collections.Count > 0)
                    throw new SystemException();

                bool readException = false;

                string directory = Path.GetDirectoryName(m_Filename);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                else if (File.Exists(m_Filename))
                {
                    try
                    {
                        baseStream = new FileStream(m_Filename, FileMode.Open, FileAccess.Read);
                        if (m_Compress)
                            baseStream = new GZipStream(baseStream, CompressionMode.Decompress, false);
                        using (Stream stream = baseStream)
                        {
                            JsonDatabaseData data = JsonSerializer.FromStream<JsonDatabaseData>(stream, ObjectContract);
                            if (data.version != FORMAT_VERSION)
                                throw new InvalidDataException();

                            foreach (JsonCollectionData col in data.collections)
                            {
                                m_Collections.Add(col.name, new JsonCollectionStore(this, col));
                            }
                        }
                    }
                    catch (JsonException)
                    {
                        readException = true;
                    }
                }

                int recovered = 0;
                if (!readException)
                {
                    foreach (JsonTransaction transaction in m_Log.Transactions())
                    {
                        JsonCollectionStore last = null;
                        List<JsonTransactionAction> actions = new List<JsonTransactionAction>(4);

                        foreach (JsonTransactionAction action in transaction.Actions)
                        {
                            if (last == null)
                            {
                                last = Get(action.Collection);
                            }
                            else if(!string.Equals(last.CollectionName, action.Collection, StringComparison.OrdinalIgnoreCase))
                            {
                                last.Commit(actions.ToArray(), true);
                                actions.Clear();
                                last = Get(action.Collection);
                            }
                            actions.Add(action);
                        }
                        last.Commit(actions.ToArray(), true);
                        ++recovered;
                    }
                }

                if (recovered > 0)
                {
                    WriteDataFile();
                }
                else
                {
                    m_Log.Clear();
                }
            }
            catch (Exception e)
            {
                throw new SystemException("The database could not be loaded.", e);
            }
            finally
            {
                m_Lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Gets the specific database collection with the specified name.
        /// </summary>
        /// <param name="name">The name of the collection to return.</param>
        /// <returns>The database collection having the specified name.</returns>
        internal JsonCollectionStore Get(string name)
        {
            JsonCollectionStore collection;
            if (!m_Collections.TryGetValue(name, out collection))
                m_Collections.Add(name, collection = new JsonCollectionStore(this, name));
            return collection;
        }

        /// <summary>
        /// Gets a strongly-typed context collection within the database.
        /// </summary>
        /// <typeparam name="T">The object type of the collection to return.</typeparam>
        /// <param name="name">The name of the collection to return.</param>
        /// <returns>The database collection having the specified name.</returns>
        public JsonCollection<T> Get<T>(string name)
        {
            return new JsonCollection<T>(Get(name));
        }

        internal override bool Validate(Dictionary<Guid, JsonDataObject> values, JsonTransactionAction action)
        {
            return Get(action.Collection).Validate(values, action);
        }

        internal override void Query(string collectionName, Dictionary<Guid, JsonDataObject> result)
        {
            Get(collectionName).Query(collectionName, result);
        }

        internal override void Commit(IEnumerable<JsonTransactionAction> all, bool rowVersion = false)
        {
            JsonTransactionAction[] actions = all.ToArray();
            if (actions.Length == 0)
                return;

            m_Lock.EnterWriteLock();
            try
            {
                JsonCollectionStore last = null;
                List<JsonTransactionAction> queue = new List<JsonTransactionAction>(4);

                foreach (JsonTransactionAction action in actions)
                {
                    if (last == null)
                    {
                        last = Get(action.Collection);
                    }
                    else if (!string.Equals(last.CollectionName, action.Collection, StringComparison.OrdinalIgnoreCase))
                    {
                        last.Commit(queue.ToArray(), rowVersion);
                        queue.Clear();
                        last = Get(action.Collection);
                    }
                    queue.Add(action);
                }

                last.Commit(queue.ToArray(), rowVersion);
                m_Log.Write(new JsonTransaction(actions));
            }
            finally
            {
                m_Lock.ExitWriteLock();
            }
        }
    }
}
