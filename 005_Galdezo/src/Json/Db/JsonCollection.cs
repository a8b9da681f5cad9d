/*
 * Provides a typed collection over a store that keeps committed documents in a Guid-keyed
 * dictionary and changes them only through queued transaction actions. JsonCollection<T> forwards
 * each call to JsonCollectionStore. Reads take a fresh copy of the visible documents and filter it
 * with a JsonQuery. Writes enqueue insert, update, delete, clear or row-version actions on the
 * JsonDatabase. Commit later applies a batch under the write lock, first to every index and then
 * to the dictionary, and PassesValidation lets the indexes check an action against committed data
 * beforehand. JsonCollectionData is the serialized form the store is built from and written back
 * to by ToData.
 */
using System.Threading;
using System;
using Galdezo.Json;
using Galdezo.Json.Db;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Json.Db
{
    /// <summary>
    /// Serialized form of one collection; only the three marked fields are written, under the short
    /// keys n, e and v, and each is required.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    internal sealed class JsonCollectionData
    {
        [JsonProperty(Name = "n", Required = true)]
        internal string name;

        [JsonProperty(Name = "e", Required = true)]
        internal List<JsonDataObject> entries;

        [JsonProperty(Name = "v", Required = true)]
        internal long rowVersion;

        public JsonCollectionData()
        {
        }
    }

    public sealed class JsonCollection<T>
    {
        private readonly JsonCollectionStore _collection;

        /// <summary>
        /// Counts the visible documents by building a full copy of them on each read; when the
        /// database has a current transaction, the set comes from that transaction's Query.
        /// </summary>
        public int Count
        {
            get
            {
                return this._collection.DocumentCount;
            }
        }

        internal JsonCollection(JsonCollectionStore collection)
        {
            this._collection = collection;
        }

        /// <summary>
        /// Names the document field that inserts and changed updates stamp with the next row
        /// version; passing null turns stamping off.
        /// </summary>
        public void RowVersion(string field)
        {
            this._collection.SetRowVersionField(field);
        }

        /// <summary>
        /// An index whose name matches an existing one, ignoring case, replaces it in place;
        /// otherwise it is appended.
        /// </summary>
        public void EnsureIndex(JsonCollectionIndex index)
        {
            this._collection.AddOrReplaceIndex(index);
        }

        /// <summary>
        /// Any exception from InsertDocument, including the one thrown for a null object, becomes
        /// false; true only means InsertDocument returned without throwing.
        /// </summary>
        public bool Insert(T obj)
        {
            try
            {
                this._collection.InsertDocument(obj);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the first document in the dictionary's enumeration order, or default(T) when
        /// none are visible.
        /// </summary>
        public T FirstOrDefault()
        {
            return this._collection.FirstObjectOrDefault<T>();
        }

        public T FirstOrDefault(JsonQuery query)
        {
            return this._collection.FirstMatchOrDefault<T>(query);
        }

        /// <summary>
        /// The result is lazy: the visible set is copied when enumeration starts, not when Query is
        /// called, and later changes do not affect an enumeration already running.
        /// </summary>
        public IEnumerable<T> Query()
        {
            return this._collection.QueryAll<T>();
        }

        public IEnumerable<T> Query(JsonQuery query)
        {
            return this._collection.QueryMatching<T>(query);
        }

        /// <summary>
        /// Returns how many documents matched, counting those already equal to value, for which no
        /// change was queued.
        /// </summary>
        public int Update(T value, JsonQuery query)
        {
            return this._collection.UpdateMatching<T>(value, query);
        }

        /// <summary>
        /// When nothing matches, value is inserted and returned exactly as passed in.
        /// </summary>
        public T GetOrAdd(T value, JsonQuery query)
        {
            return this._collection.GetOrAddMatching<T>(value, query);
        }

        /// <summary>
        /// Updates only the first match, or inserts value when there is none.
        /// </summary>
        public void Upsert(T value, JsonQuery query)
        {
            this._collection.UpsertMatching<T>(value, query);
        }

        public int Remove(JsonQuery query)
        {
            return this._collection.RemoveMatching(query);
        }

        /// <summary>
        /// Queues a Clear action; the committed documents are removed only when it is committed.
        /// </summary>
        public void Truncate()
        {
            this._collection.Truncate();
        }
    }
}

/// <summary>
/// Holds a collection's committed documents and indexes, and turns reads into snapshot copies and
/// writes into queued actions for its JsonDatabase.
/// </summary>
internal sealed class JsonCollectionStore : JsonTransactionBase
{
    /// <summary>
    /// Guards _entries: Query and PassesValidation read under it and Commit writes under it; with
    /// NoRecursion, taking it again on the same thread while it is held throws.
    /// </summary>
    private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
    private readonly string _name;
    private readonly JsonDatabase _database;
    /// <summary>
    /// Indexes are validated and applied in this list's order.
    /// </summary>
    private readonly List<JsonCollectionIndex> _indexes = new List<JsonCollectionIndex>(16);
    private readonly Dictionary<Guid, JsonDataObject> _entries;
    /// <summary>
    /// Last row version handed out; Interlocked updates give concurrent writers distinct numbers.
    /// </summary>
    private long _rowVersion;
    private string _rowVersionField;

    internal string CollectionName
    {
        get
        {
            return this._name;
        }
    }

    internal int DocumentCount
    {
        get
        {
            return this.GetVisibleDocuments().Count;
        }
    }

    /// <summary>
    /// Rebuilds the dictionary from serialized entries, where Dictionary.Add throws if two entries
    /// share an ID; no indexes or row-version field are restored here.
    /// </summary>
    internal JsonCollectionStore(JsonDatabase database, JsonCollectionData data)
    {
        this._database = database;
        this._name = data.name;
        this._rowVersion = data.rowVersion;
        this._entries = new Dictionary<Guid, JsonDataObject>(data.entries.Count);
        foreach (JsonDataObject item in data.entries)
        {
            this._entries.Add(item.ID, item);
        }
    }

    internal JsonCollectionStore(JsonDatabase database, string name)
    {
        this._database = database;
        this._name = name;
        this._entries = new Dictionary<Guid, JsonDataObject>(128);
    }

    internal void SetRowVersionField(string field)
    {
        this._rowVersionField = field;
    }
    
    internal void AddOrReplaceIndex(JsonCollectionIndex index)
    {
        for (int i = 0; i < this._indexes.Count; i++)
        {
            if (string.Equals(this._indexes[i].Name, index.Name, StringComparison.OrdinalIgnoreCase))
            {
                this._indexes[i] = index;
                return;
            }
        }

        this._indexes.Add(index);
    }

    /// <summary>
    /// Captures the name, the row version and a new list of the committed entry values, ready for
    /// serialization.
    /// </summary>
    internal JsonCollectionData ToData()
    {
        return new JsonCollectionData
        {
            name = this._name,
            entries = new List<JsonDataObject>(this._entries.Values),
            rowVersion = this._rowVersion
        };
    }

    internal Guid InsertDocument<T>(T obj)
    {
		if(obj == null)
		{
			throw new ArgumentNullException("obj");
		}

		Dictionary<string, object> document = JsonDataObject.ToDocument(obj);
		JsonTransactionAction txa;
		// With a row-version field set, the counter is bumped, for example from 41 to 42, and the
		// number is written into the document. A None action carrying it under "_v" is queued in
		// the same call ahead of the document action, so a commit with rowVersion set can restore
		// the counter.
		if (this._rowVersionField != null)
		{
			long value = Interlocked.Increment(ref this._rowVersion);
			document[this._rowVersionField] = value;
			
			this._database.EnqueueTransactionActions(
				new JsonTransactionAction(JsonTransactionOperation.None, this._name)
				{
					Document = new Dictionary<string, object>() { { "_v", value } }
				},
				txa = new JsonTransactionAction(this._name)
				{
					Document = document
				}
			);
		}
		else
		{
			this._database.EnqueueTransactionAction(txa = new JsonTransactionAction(this._name)
			{
				Document = document
			});
		}
		
		// The returned ID is that of the queued action, which Commit uses as the document key on
		// insert.
		return txa.ID;
    }

    internal void Truncate()
    {
        var txa = new JsonTransactionAction(JsonTransactionOperation.Clear, this._name);
        this._database.EnqueueTransactionAction(txa);
    }

    /// <summary>
    /// Looks up the ID in a fresh copy of the visible set and returns null when it is absent.
    /// </summary>
    private JsonDataObject GetObject(Guid id)
    {
        if (this.GetVisibleDocuments().TryGetValue(id, out JsonDataObject item))
        {
            return item;
        }

        return null;
    }

    /// <summary>
    /// Returns on the first element, so only one document is converted.
    /// </summary>
    internal T FirstObjectOrDefault<T>()
    {
        foreach (var item in this.GetVisibleDocuments())
        {
            return item.Value.ToObject<T>();
        }

        return default(T);
    }

    internal T FirstMatchOrDefault<T>(JsonQuery query)
    {
        foreach (var item in query.Filter(this.GetVisibleDocuments().Values))
        {
            return item.ToObject<T>();
        }

        return default(T);
    }

    internal IEnumerable<T> QueryAll<T>()
    {
        foreach (var item in this.GetVisibleDocuments())
        {
            yield return item.Value.ToObject<T>();
        }
    }

    internal IEnumerable<T> QueryMatching<T>(JsonQuery query)
    {
        foreach (var item in query.Filter(this.GetVisibleDocuments().Values))
        {
            yield return item.ToObject<T>();
        }
    }

    internal int UpdateMatching<T>(T obj, JsonQuery query)
    {
        int count = 0;
        foreach (var item in query.Filter(this.GetVisibleDocuments().Values))
        {
            this.InternalUpdate<T>(item, obj);
            count++;
        }

        return count;
    }

    internal T GetOrAddMatching<T>(T value, JsonQuery query)
    {
        foreach (var item in query.Filter(this.GetVisibleDocuments().Values))
        {
            return item.ToObject<T>();
        }

        this.InsertDocument<T>(value);
        return value;
    }

    /// <summary>
    /// Returns the ID of the updated document or of the newly inserted one.
    /// </summary>
    internal Guid UpsertMatching<T>(T value, JsonQuery query)
    {
        foreach (var item in query.Filter(this.GetVisibleDocuments().Values))
        {
            this.InternalUpdate<T>(item, value);
            return item.ID;
        }

        return this.InsertDocument<T>(value);
    }

    /// <summary>
    /// Each match gets its own Delete action, and the committed dictionary changes only when those
    /// actions are committed.
    /// </summary>
    internal int RemoveMatching(JsonQuery query)
    {
        var entries = query.Filter(this.GetVisibleDocuments().Values);
        int count = 0;
        foreach (var item in entries)
        {
            this.RemoveDocument(item.ID);
            count++;
        }

        return count;
    }

    /// <summary>
    /// Converts value to a document and compares it with record; when IsDifferent reports no
    /// change, nothing is queued and the row version does not advance. The new version is written
    /// after the comparison, so the stamp itself never makes a document count as changed.
    /// </summary>
    private void InternalUpdate<T>(JsonDataObject record, T value)
    {
		if(value == null)
		{
			throw new ArgumentNullException("value");
		}
		
        var document = JsonDataObject.ToDocument(value);
        if (!record.IsDifferent(document))
        {
            return;
        }

        if (this._rowVersionField != null)
        {
            long ver = Interlocked.Increment(ref this._rowVersion);
            document[this._rowVersionField] = ver;
            this._database.EnqueueTransactionActions(
                new JsonTransactionAction(JsonTransactionOperation.None, this._name)
                {
                    Document = new Dictionary<string, object>() { { "_v", ver } }
                },
                new JsonTransactionAction(this._name, record)
                {
                    Document = document
                }
            );
        }
        else
        {
            this._database.EnqueueTransactionAction(
                new JsonTransactionAction(this._name, record)
                {
                    Document = document
                }
            );
        }
    }

    internal void ReplaceDocument<T>(Guid id, T value)
    {			
		if (value == null)
        {
            throw new ArgumentNullException("value");
        }

        var record = this.GetObject(id);
        this.InternalUpdate(record, value);
    }

    /// <summary>
    /// Queues a Delete for the ID without checking that the ID exists.
    /// </summary>
    internal void RemoveDocument(Guid id)
    {
        var txa = new JsonTransactionAction(this._name, id, JsonTransactionOperation.Delete);
        this._database.EnqueueTransactionAction(txa);
    }

    /// <summary>
    /// Returns false as soon as any index rejects the action against the given entries; with no
    /// indexes every action passes.
    /// </summary>
    internal override bool Validate(Dictionary<Guid, JsonDataObject> entries, JsonTransactionAction txa)
    {
        foreach (var index in this._indexes)
        {
            if (!index.CheckTransaction(entries, txa))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Validates against the committed dictionary under the read lock, not against a transaction's
    /// view.
    /// </summary>
    internal bool PassesValidation(JsonTransactionAction txa)
    {
        this._lock.EnterReadLock();
        try
        {
            return this.Validate(this._entries, txa);
        }
        finally
        {
            this._lock.ExitReadLock();
        }
    }

    /// <summary>
    /// Always returns a new dictionary, filled by the current transaction when there is one and
    /// otherwise from the committed entries, so callers can enumerate it without holding the lock.
    /// </summary>
    internal Dictionary<Guid, JsonDataObject> GetVisibleDocuments()
    {
        var data = new Dictionary<Guid, JsonDataObject>(128);
        var txn = this._database.Transaction;
        if (txn != null)
        {
            txn.Query(this._name, data);
        }
        else
        {
            this.Query(this._name, data);
        }

        return data;
    }

    /// <summary>
    /// Copies every committed entry under the read lock; Dictionary.Add throws if entries already
    /// holds one of the keys.
    /// </summary>
    internal override void Query(string collection, Dictionary<Guid, JsonDataObject> entries)
    {
        this._lock.EnterReadLock();
        try
        {
            foreach (var entry in this._entries)
            {
                entries.Add(entry.Key, entry.Value);
            }
        }
        finally
        {
            this._lock.ExitReadLock();
        }
    }

    /// <summary>
    /// Applies a batch under the write lock; for each action, every index's Apply runs before the
    /// dictionary changes.
    /// </summary>
    internal override void Commit(IEnumerable<JsonTransactionAction> txAll, bool rowVersion = false)
    {
        this._lock.EnterWriteLock();
        try
        {
			foreach(JsonTransactionAction txa in txAll)
			{
				foreach (var index in this._indexes)
				{
					index.Apply(txa);
				}

				switch (txa.Operation)
				{
					// Add throws if the ID is already stored.
					case JsonTransactionOperation.Insert:
						this._entries.Add(txa.ID, txa);
						break;

					// Removing an absent ID does nothing.
					case JsonTransactionOperation.Delete:
						this._entries.Remove(txa.ID);
						break;

					// The indexer adds the action when the ID is absent and replaces the stored
					// one otherwise.
					case JsonTransactionOperation.Update:
						this._entries[txa.ID] = txa;
						break;

					case JsonTransactionOperation.Clear:
						this._entries.Clear();
						break;

					// DropCollection is called while this store's write lock is still held.
					case JsonTransactionOperation.Drop:
						this._database.DropCollection(this._name);
						break;

					// Row-version marker, read only when the batch is committed with rowVersion
					// true.
					case JsonTransactionOperation.None:
						if (rowVersion)
						{
							object value = txa.Document["_v"];
							if (!(value is long result))
							{
								// A "_v" value that is not a long is parsed from its text; if
								// parsing fails, the action is skipped and the loop moves on to
								// the next one.
								if (!long.TryParse(value.ToString(), out result))
								{
									continue;
								}
							}

							// Only raises the counter: with rv 7 and result 12 it becomes 12,
							// while result 5 leaves it at 7. CompareExchange stores the value only
							// if the counter still equals rv.
							var rv = Interlocked.Read(ref this._rowVersion);
							if (result > rv)
							{
								Interlocked.CompareExchange(ref this._rowVersion, result, rv);
							}
						}

						break;

					default:
						break;
				}
			}
        }
        finally
        {
            this._lock.ExitWriteLock();
        }
    }
}
