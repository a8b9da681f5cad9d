using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.JSON.DB
{
    /// <summary>
    /// A JSON collection index that functions on the unique-ness of all the
    /// objects within the collection being indexed.
    /// </summary>
    public class JsonCollectionIndexUnique : JsonCollectionIndex
    {
        /// <summary>
        /// Gets the index type for this index.
        /// </summary>
        public override JsonCollectionIndexType Type { get { return JsonCollectionIndexType.Unique; } }

        internal JsonCollectionIndexUnique(string name, string[] fields)
            : base(name, true, fields)
        {

        }

        /// <summary>
        /// Gets an enumerator of object based on a target index.
        /// </summary>
        /// <param name="query">The object query based on what fields to use for the specified index type.</param>
        /// <returns>An enumerator of documents returned from the specified query within the context of the present index.</returns>
        internal override IEnumerable<JsonDataObject> QueryObjects(JsonQuery query)
        {
            return query.QueryDataObjects(null);
        }

        /// <summary>
        /// Called when a new action is successfully committed to a collection associated with this index.
        /// </summary>
        /// <param name="action">The action that was actually committed.</param>
        internal override void OnCommit(JsonTransactionAction action)
        {

        }

        /// <summary>
        /// Ensures that the specified action may be committed, per-represent queries.
        /// </summary>
        /// <param name="values">A store of what the collection looks like, prior to the specified action being committed.</param>
        /// <param name="action">An action to be committed that we wish to check against the index for validity.</param>
        /// <returns>True if the specified action may be committed.</returns>
        internal override bool CheckValidity(Dictionary<Guid, JsonDataObject> values, JsonTransactionAction action)
        {
            if (!unique)
                return true;

            int keyHash = action.GetHashCode(fields) & 0x7FFFFFFF;
            foreach (var pair in values)
            {
                int hash = pair.Value.GetHashCode(fields) & 0x7FFFFFFF;
                if (keyHash == hash)
                {
                    if (!action.ID.Equals(pair.Key))
                    {
                        if (action.Compare(fields, pair.Value))
                            return false;
                    }
                }
            }
            return true;
        }
    }
}
