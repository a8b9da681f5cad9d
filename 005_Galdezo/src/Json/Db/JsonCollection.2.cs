using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Galdezo.JSON.DB
{
    /// <summary>
    /// A database collection of documents of the same type.
    /// </summary>
    public class JsonCollection : JsonTransactionBase
    {
        /// <summary>
        /// Initializes a new <c>JsonCollection</c> by loading data from a loaded database.
        /// </summary>
        /// <param name="database">The database that this collection belongs to.</param>
        /// <param name="data">The structured data used to initialize this collection from.</param>
        internal JsonCollection(JsonDatabase database, JsonCollectionData data)
        {
            m_Database = database;
            m_Name = data.name;
            foreach (JsonDataObject obj in data.entries)
                m_Values.Add(obj.ID, obj);
        }

        /// <summary>
        /// Initializes a collection that does not actually *need* to exist in the database.
        /// </summary>
        /// <param name="database">The database that this collection will be placed into.</param>
        /// <param name="name">The name of the collection to create.</param>
        internal JsonCollection(JsonDatabase database, string name)
        {
            m_Database = database;
            m_Name = name;
        }

        /// <summary>
        /// Ensures that a new index is created.
        /// If a matching index exists, it is overwritten.
        /// </summary>
        /// <param name="index">The index definition.</param>
        public void EnsureIndex(JsonCollectionIndex index)
        {
            for (int i = 0; i < m_Indices.Count; ++i)
            {
                if (string.Equals(m_Indices[i].Name, index.Name, StringComparison.OrdinalIgnoreCase))
                {
                    m_Indices[i] = index;
                    return;
                }
            }

            m_Indices.Add(index);
        }

        /// <summary>
        /// Generates a data set for this collection that can be serialized correctly.
        /// </summary>
        /// <returns>The generated data.</returns>
        internal JsonCollectionData Data()
        {
            return new JsonCollectionData()
            {
                name = m_Name,
                entries = new List<JsonDataObject>(m_Values.Values)
            };
        }

        /// <summary>
        /// Adds a new object to the collection.
        /// </summary>
        /// <param name="obj">The value to insert into the collection.</param>
        /// <returns>The ID of the inserted value.</returns>
        public Guid Insert<T>(T obj)
        {
            JsonTransactionAction action = new JsonTransactionAction(this.Name);
            action.SetObject(obj);
            m_Database.Add(action);
            return action.ID;
        }

        /// <summary>
        /// Finds a value within the collection by ID.
        /// </summary>
        /// <param name="key">The ID of the object to retrieve.</param>
        /// <returns>The object having the specified ID, or null of not found.</returns>
        private JsonDataObject FindByID(Guid key)
        {
            JsonDataObject result;
            if (ContextDictionary().TryGetValue(key, out result))
                return result;
            return null;
        }

        /// <summary>
        /// Returns the first object in the collection that matches the specified query.
        /// </summary>
        /// <typeparam name="T">The object type of objects contained in this collection.</typeparam>
        /// <param name="query">The query specifying the object to return.</param>
        /// <returns>The JSON object in the database that matches the specified query, or null if non was found.</returns>
        public T FirstOrDefault<T>(JsonQuery query)
        {
            foreach (JsonDataObject value in query.QueryDataObjects(ContextDictionary().Values))
                return value.GetObject<T>();
            return default(T);
        }

        /// <summary>
        /// Enumerates all of the objects within the collection.
        /// </summary>
        /// <typeparam name="T">The object type of objects within this collection.</typeparam>
        /// <returns>An enumerator to iterate over the collection with.</returns>
        public IEnumerable<T> Query<T>()
        {
            Dictionary<Guid, JsonDataObject> dictionary = ContextDictionary();
            foreach (var pair in dictionary)
            {
                yield return pair.Value.GetObject<T>();
            }
        }

        /// <summary>
        /// Queries the collection and returns an enumerator that may be used to iterate
        /// through the results of the query.
        /// </summary>
        /// <typeparam name="T">The object type of objects within this collection.</typeparam>
        /// <param name="query">The query that indicates which objects to return.</param>
        /// <returns>An enumerator that can be used to iterate over the query results.</returns>
        public IEnumerable<T> Query<T>(JsonQuery query)
        {
            foreach (JsonDataObject result in query.QueryDataObjects(ContextDictionary().Values))
                yield return result.GetObject<T>();
        }

        /// <summary>
        /// Finds all the objects in a collection that match the specified query, and updates them
        /// to a new value.
        /// </summary>
        /// <typeparam name="T">The object type of object within this collection.</typeparam>
        /// <param name="value">The new value to assign to objects that match the specified query.</param>
        /// <param name="query">The query that specifies what objects to update.</param>
        /// <returns>The number of objects that were updated.</returns>
        public int Update<T>(T value, JsonQuery query)
        {
            int count = 0;
            Dictionary<Guid, JsonDataObject> context = ContextDictionary();
            IEnumerable<JsonDataObject> objects = query.QueryDataObjects(context.Values);
            foreach (JsonDataObject obj in objects)
            {
                EnforcePolymorphicUpdate(obj, value);
                ++count;
            }
            return count;
        }

        /// <summary>
        /// Updates the first value within this collection that matches the specified query, or
        /// if no matches were found, it <c>Insert</c>s the specified object instead.
        /// </summary>
        /// <typeparam name="T">The object type of objects within this collection.</typeparam>
        /// <param name="value">The new value to assign or insert into the collection.</param>
        /// <param name="query">The query that specifies which object to update.</param>
        /// <returns>The Guid ID of the updated or inserted object.</returns>
        public Guid Upsert<T>(T value, JsonQuery query)
        {
            foreach (JsonDataObject result in query.QueryDataObjects(ContextDictionary().Values))
            {
                EnforcePolymorphicUpdate(result, value);
                return result.ID;
            }
            return Insert(value);
        }

        /// <summary>
        /// Removes all objects within the collection that match the specified query.
        /// </summary>
        /// <param name="query">The query specifying objects to remove from the collection.</param>
        /// <returns>The number of objects removed from the collection.</returns>
        public int Remove(JsonQuery query)
        {
            int count = 0;
            Dictionary<Guid, JsonDataObject> context = ContextDictionary();
            IEnumerable<JsonDataObject> objects = query.QueryDataObjects(context.Values);
            foreach (JsonDataObject obj in objects)
            {
                Remove(obj.ID);
                ++count;
            }
            return count;
        }

        /// <summary>
        /// Resets an objects fields and changes to values having just those matching
        /// what is serialized in the value passed.
        /// </summary>
        /// <typeparam name="T">The object type of the original and new value.</typeparam>
        /// <param name="json">The existing object to polymorphically update.</param>
        /// <param name="value">The new value to match.</param>
        private void EnforcePolymorphicUpdate<T>(JsonDataObject json, T value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            Dictionary<string, object> document = JsonDataObject.ToDocument(value);
            if (!json.IsDifferent(document))
                return;

            JsonTransactionAction action = new JsonTransactionAction(this.Name, json);
            action.Document = document;
            m_Database.Add(action);
        }

        /// <summary>
        /// Updates the specified value by ID in the collection.
        /// </summary>
        /// <param name="key">The ID of the value to update.</param>
        /// <param name="value">The value to update the database to use for the specified ID.</param>
        public void Update<T>(Guid key, T value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            EnforcePolymorphicUpdate(FindByID(key), value);
        }

        /// <summary>
        /// Removes the specified item from the collection.
        /// </summary>
        /// <param name="key">The ID of the object to remove from the collection.</param>
        public void Remove(Guid key)
        {
            JsonTransactionAction action = new JsonTransactionAction(Name, key, JsonTransactionOperation.Remove);
            m_Database.Add(action);
        }

        internal override bool Validate(Dictionary<Guid, JsonDataObject> values, JsonTransactionAction action)
        {
            for (int i = 0; i < m_Indices.Count; ++i)
                if (!m_Indices[i].CheckValidity(values, action))
                    return false;
            return true;
        }

        internal bool Validate(JsonTransactionAction action)
        {
            m_Lock.EnterReadLock();
            try
            {
                return Validate(m_Values, action);
            }
            finally
            {
                m_Lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns a context dictionary that may be used to query objects in the current context
        /// of this collection.
        /// </summary>
        /// <returns>The context dictionary to use.</returns>
        internal Dictionary<Guid, JsonDataObject> ContextDictionary()
        {
            Dictionary<Guid, JsonDataObject> result = new Dictionary<Guid, JsonDataObject>();
            JsonTransaction transaction = m_Database.ActiveTransaction;
            while (transaction != null)
            {
                transaction.Query(m_Name, result);
                return result;
            }

            Query(m_Name, result);
            return result;
        }

        internal override void Query(string collectionName, Dictionary<Guid, JsonDataObject> result)
        {
            m_Lock.EnterReadLock();
            try
            {
                foreach (var pair in m_Values)
                {
                    result.Add(pair.Key, pair.Value);
                }
            }
            finally
            {
                m_Lock.ExitReadLock();
            }
        }

        internal override void Commit(params JsonTransactionAction[] actions)
        {
            m_Lock.EnterWriteLock();
            try
            {
                foreach (JsonTransactionAction action in actions)
                {
                    foreach (JsonCollectionIndex index in m_Indices)
                        index.OnCommit(action);
                    switch (action.Operation)
                    {
                        case JsonTransactionOperation.Insert:
                            m_Values.Add(action.ID, action);
                            break;

                        case JsonTransactionOperation.Remove:
                            m_Values.Remove(action.ID);
                            break;

                        case JsonTransactionOperation.Update:
                            m_Values[action.ID] = action;
                            break;
                    }
                }
            }
            finally
            {
                m_Lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// The main dictionary of values that exists within this collection.
        /// </summary>
        private readonly Dictionary<Guid, JsonDataObject> m_Values = new Dictionary<Guid, JsonDataObject>();

        /// <summary>
        /// A read-write synchronization locking object used to protect exclusive access to the
        /// meta-data of this collection to a single thread at a time.
        /// </summary>
        private readonly ReaderWriterLockSlim m_Lock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        /// <summary>
        /// The name of this collection.
        /// </summary>
        private readonly string m_Name;

        /// <summary>
        /// Gets the name of this collection.
        /// </summary>
        public string Name { get { return m_Name; } }

        /// <summary>
        /// A list of the indices that exist on this collection.
        /// </summary>
        private readonly List<JsonCollectionIndex> m_Indices = new List<JsonCollectionIndex>();

        /// <summary>
        /// The database that this collection belongs to.
        /// </summary>
        private readonly JsonDatabase m_Database;
    }
}
