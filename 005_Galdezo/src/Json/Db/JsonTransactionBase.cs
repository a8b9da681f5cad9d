using System;
using System.Collections.Generic;

namespace Galdezo.Json.Db
{
    /// <summary>
    /// A transaction for a JSON database.
    /// </summary>
    public abstract class JsonTransactionBase : IDisposable
    {
        /// <summary>
        /// Validates the provided transaction action within the scope of this transaction.
        /// </summary>
        /// <param name="values">The values to validate.</param>
        /// <param name="action">The action to validate.</param>
        internal abstract bool Validate( Dictionary<Guid, JsonDataObject> values, JsonTransactionAction action );

        /// <summary>
        /// Queries this transaction for documents in collection.
        /// </summary>
        /// <param name="collection">The collection to query.</param>
        /// <param name="result">The documents found for the collection.</param>
        internal abstract void Query( string collection, Dictionary<Guid, JsonDataObject> result );

        /// <summary>
        /// Commit the provided transaction actions.
        /// </summary>
        /// <param name="actions">The transaction actions to commit.</param>
        internal abstract void Commit( IEnumerable<JsonTransactionAction> actions, bool rowVersion = false );

        /// <summary>
        /// Finalizer for transaction.
        /// </summary>
        ~JsonTransactionBase()
        {
            // Called with false, so subclasses must not commit or roll back from the finalizer,
            // where other objects may already be finalized.
            this.Dispose( false );
        }

        /// <summary>
        /// Disposes this transaction.
        /// </summary>
        public void Dispose()
        {
            this.Dispose( true );
            // After an explicit Dispose the finalizer is suppressed, so the dispose logic runs at
            // most once through this path.
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// Disposes this transaction.
        /// </summary>
        /// <param name="disposing">If disposing, commit or rollback depending on autocommit state.</param>
        protected virtual void Dispose( bool disposing )
        {
        }
    }
}
