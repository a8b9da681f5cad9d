using System;
using System.Collections.Generic;

namespace Galdezo.JSON.DB
{
    /// <summary>
    /// An index definition for specifying an index within a JSON collection.
    /// </summary>
    public abstract class JsonCollectionIndex
    {
        /// <summary>
        /// Gets an enumerator of object based on a target index.
        /// </summary>
        /// <param name="query">The object query based on what fields to use for the specified index type.</param>
        /// <returns>An enumerator of documents returned from the specified query within the context of the present index.</returns>
        internal abstract IEnumerable<JsonDataObject> QueryObjects(JsonQuery query);

        /// <summary>
        /// Called when a new action is successfully committed to a collection associated with this index.
        /// </summary>
        /// <param name="action">The action that was actually committed.</param>
        internal abstract void OnCommit(JsonTransactionAction action);

        /// <summary>
        /// Ensures that the specified action may be committed, per-represent queries.
        /// </summary>
        /// <param name="values">A store of what the collection looks like, prior to the specified action being committed.</param>
        /// <param name="action">An action to be committed that we wish to check against the index for validity.</param>
        /// <returns>True if the specified action may be committed.</returns>
        internal abstract bool CheckValidity(Dictionary<Guid, JsonDataObject> values, JsonTransactionAction action);

        /// <summary>
        /// The name of the index.
        /// </summary>
        protected string name;
        /// <summary>
        /// A value indicating whether this index should be kept unique across all values associated
        /// with the document.
        /// </summary>
        protected bool unique;
        /// <summary>
        /// The key fields within the document objects that will be indexed by this.
        /// </summary>
        protected string[] fields;

        /// <summary>
        /// Gets the index type for this index.
        /// </summary>
        public abstract JsonCollectionIndexType Type { get; }

        /// <summary>
        /// Gets a value indicating whether this index should be kept unique across all values associated
        /// with the document.
        /// </summary>
        public bool Unique { get { return unique; } }

        /// <summary>
        /// Gets the name of the index.
        /// </summary>
        public string Name { get { return name; } }

        /// <summary>
        /// Gets the array of fields that this index works for.
        /// </summary>
        public string[] Fields { get { return fields; } }

        /// <summary>
        /// Base constructor for JSON collection index that initializes the name
        /// and the fields to key documents by.
        /// </summary>
        /// <param name="name">The name of the index.</param>
        /// <param name="unique">A value indicating whether or not this index should be forced to be unique.</param>
        /// <param name="fields">The fields to key documents by.</param>
        internal JsonCollectionIndex(string name, bool unique, params string[] fields)
        {
            this.name = name;
            this.unique = unique;
            this.fields = fields;
        }

        /// <summary>
        /// Creates a JSON collection index according to the specified type and associated
        /// initialization parameters.
        /// </summary>
        /// <param name="name">The name of the index.</param>
        /// <param name="unique">A value indicating whether or not this index should be forced to be unique.</param>
        /// <param name="type">The type of index requested.</param>
        /// <param name="fields">The filed names of values that the index will use as keys.</param>
        /// <returns>The generated JSON index object.</returns>
        public static JsonCollectionIndex Create(string name, bool unique, JsonCollectionIndexType type, params string[] fields)
        {
            switch (type)
            {
                case JsonCollectionIndexType.Unique:
                    return new JsonCollectionIndexUnique(name, fields);

                case JsonCollectionIndexType.Hash:
                    return new JsonCollectionIndexHash(name, unique, fields);
            }
            return null;
        }
    }
}
