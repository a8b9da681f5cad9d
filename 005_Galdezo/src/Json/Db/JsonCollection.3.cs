using System.Collections.Generic;
using System.Linq;

namespace Galdezo.JSON.DB
{
    /// <summary>
    /// A database collection of documents of the same type.
    /// </summary>
    public class JsonCollection<T>
    {
        /// <summary>
        /// Creates a JSON collection from a strongly-typed context.
        /// </summary>
        /// <param name="collection">The backing storage JSON collection.</param>
        internal JsonCollection(JsonCollection collection)
        {
            this.collection = collection;
        }

        private readonly JsonCollection collection;

        /// <summary>
        /// Ensures that a new index is created.
        /// If a matching index exists, it is overwritten.
        /// </summary>
        /// <param name="index">The index definition.</param>
        public void EnsureIndex(JsonCollectionIndex index)
        {
            collection.EnsureIndex(index);
        }

        /// <summary>
        /// Adds a new object to the collection.
        /// </summary>
        /// <param name="obj">The object to insert.</param>
        /// <returns>True if the object was inserted; otherwise false.</returns>
        public bool Insert(T obj)
        {
            try
            {
                collection.Insert(obj);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the first object in the collection that matches the specified query.
        /// </summary>
        /// <param name="query">The query specifiying the object to return.</param>
        /// <returns>The object from the database that matches the query, or <c>null</c> if not found.</returns>
        public T FirstOrDefault(JsonQuery query)
        {
            return collection.FirstOrDefault<T>(query);
        }

        /// <summary>
        /// Returns an enumerator that enumerates all of the documents in the collection.
        /// </summary>
        /// <returns>An enumerator that can be used to iterate over the collection.</returns>
        public IEnumerable<T> Query()
        {
            return collection.Query<T>();
        }

        /// <summary>
        /// Returns an enumerator that enumerates all of the documents in the collection that match
        /// the specified query.
        /// </summary>
        /// <param name="query">The query specifiying which values to return and in what order.</param>
        /// <returns>An enumerator that can be used to iterate over the results.</returns>
        public IEnumerable<T> Query(JsonQuery query)
        {
            return collection.Query<T>(query);
        }

        /// <summary>
        /// Updates objects in the collection that match the specified query.
        /// </summary>
        /// <param name="value">The new values to use in objects matching the specified query.</param>
        /// <param name="query">The query used to select which objects to update.</param>
        /// <returns>The number of objects that were updated.</returns>
        public int Update(T value, JsonQuery query)
        {
            return collection.Update<T>(value, query);
        }

        /// <summary>
        /// Updates the first object in the collection that matches the specified query, or if no matches
        /// are found, then <c>Insert</c>s the specified value.
        /// </summary>
        /// <param name="value">The value to update the object to, or insert as a new object if no match is found.</param>
        /// <param name="query">The query used to select which object to update.</param>
        public void Upsert(T value, JsonQuery query)
        {
            collection.Upsert<T>(value, query);
        }

        /// <summary>
        /// Remove documents matching a specified query.
        /// </summary>
        /// <param name="query">The query specifying objects to remove from the collection.</param>
        /// <returns>The number of associated objects removed.</returns>
        public int Remove(JsonQuery query)
        {
            return collection.Remove(query);
        }
    }
}
