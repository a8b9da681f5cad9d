using System;
using System.Collections.Generic;

namespace Galdezo.Json.Db
{
    /// <summary>
    /// A transaction for a JSON database.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public class JsonTransaction : JsonTransactionBase, IDisposable
    {
        #region Transaction Actions Accessor

        /// <summary>
        /// Gets the transaction actions of this transaction.
        /// </summary>
        internal ICollection<JsonTransactionAction> Actions
        {
            get
            {
                return this.actions;
            }
        }

        private bool autoCommit;

        /// <summary>
        /// Gets the parent of this transaction.
        /// </summary>
        internal JsonTransactionBase Parent
        {
            get
            {
                return this.parent;
            }
        }

        /// <summary>
        /// Gets whether or not this transaction is setup to automatically commit.
        /// </summary>
        public bool AutoCommit
        {
            get
            {
                return this.autoCommit;
            }
        }

        #endregion

        private JsonTransactionBase parent;
        private JsonDatabase database;

        /// <summary>
        /// Json field for transaction actions.
        /// </summary>
        [JsonProperty( Name = "a", Required = true )]
        private List<JsonTransactionAction> actions = new List<JsonTransactionAction>( 1 );

        /// <summary>
        /// Constructor for JsonTransaction that initializes a deserialized transaction.
        /// </summary>
        /// <param name="actions">The RAW transaction actions data to initialize with.</param>
        internal JsonTransaction( params JsonTransactionAction[] actions )
        {
            // Rebuilds a transaction from stored actions; it has no database or parent, so Commit
            // and Rollback throw until those are set elsewhere.
            this.actions = new List<JsonTransactionAction>( actions );
        }

        /// <summary>
        /// Constructor for JsonTransaction that initializes a new transaction.
        /// </summary>
        /// <param name="database">The database to create transaction for.</param>
        /// <param name="autoCommit">Used to trigger commit or rollback as soon as the transaction is disposed.</param>
        internal JsonTransaction( JsonDatabase database, bool autoCommit )
        {
            this.database = database;
            // Nests inside the database's current transaction when there is one, otherwise the
            // database itself is the parent, so queries and validation look through every
            // enclosing level.
            this.parent = database.Transaction ?? (JsonTransactionBase)database;
            this.autoCommit = autoCommit;
        }

        /// <summary>
        /// Adds a new transaction action to this transaction.
        /// </summary>
        /// <param name="action">The new action to add.</param>
        internal void Add( JsonTransactionAction action )
        {
            switch ( action.Operation )
            {
                case JsonTransactionOperation.Insert:
                case JsonTransactionOperation.Update:
                    {
                        // Only inserts and replacements are validated; deletions are applied
                        // without checks. Validation runs before Apply, so a rejected action
                        // leaves this transaction unchanged.
                        this.Validate( action );
                        break;
                    }
            }

            this.Apply( action );
        }

        /// <summary>
        /// Applies the provided transaction action to this transaction.
        /// </summary>
        /// <param name="action">The action to apply.</param>
        private void Apply( JsonTransactionAction action )
        {
            switch ( action.Operation )
            {
                case JsonTransactionOperation.Insert:
                    {
                        this.actions.Add( action );
                        break;
                    }
                case JsonTransactionOperation.Update:
                    {
                        foreach ( var action_was in this.actions )
                        {
                            // Actions are matched by id and by collection name, ignoring case.
                            if ( action_was.ID.Equals( action.ID ) && string.Equals( action_was.Collection, action.Collection, StringComparison.OrdinalIgnoreCase ) )
                            {
                                // A later replace only overwrites the document of the staged
                                // action, so a pending insert stays an insert.
                                action_was.Document = action.Document;
                                return;
                            }
                        }

                        this.actions.Add( action );
                        break;
                    }
                case JsonTransactionOperation.Delete:
                    {
                        foreach ( var action_was in this.actions )
                        {
                            if ( action_was.ID.Equals( action.ID ) && string.Equals( action_was.Collection, action.Collection, StringComparison.OrdinalIgnoreCase ) )
                            {
                                if ( action_was.Operation == JsonTransactionOperation.Insert )
                                {
                                    // Deleting a record inserted in this same transaction just
                                    // removes the insert, so nothing is left to commit. Returning
                                    // right away keeps the foreach from seeing the changed list.
                                    this.actions.Remove( action_was );
                                    return;
                                }

                                if ( action_was.Operation == JsonTransactionOperation.Update )
                                {
                                    // A staged replace becomes a delete of the existing record,
                                    // and its document is dropped.
                                    action_was.Operation = JsonTransactionOperation.Delete;
                                    action_was.Document = null;
                                }

                                // If the staged action is already a delete, the repeat delete is
                                // ignored.
                                return;
                            }
                        }

                        this.actions.Add( action );
                        break;
                    }
                default:
                    {
                        // Clears, drops and row version marks are kept in order for the commit.
                        this.actions.Add( action );
                        break;
                    }
            }
        }

        /// <summary>
        /// Validates the provided transaction action within the scope of this transaction.
        /// </summary>
        /// <param name="action">The action to validate.</param>
        private void Validate( JsonTransactionAction action )
        {
            var result = new Dictionary<Guid, JsonDataObject>();
            this.Query( action.Collection, result );
            if ( !this.Validate( result, action ) )
            {
                // Rejected actions throw before anything is staged.
                throw new SystemException();
            }
        }

        /// <summary>
        /// Validates the provided transaction action within the scope of this transaction.
        /// </summary>
        /// <param name="values">The values to validate.</param>
        /// <param name="action">The action to validate.</param>
        internal override bool Validate( Dictionary<Guid, JsonDataObject> values, JsonTransactionAction action )
        {
            return this.parent.Validate( values, action );
        }

        /// <summary>
        /// Queries this transaction for documents in collection.
        /// </summary>
        /// <param name="collection">The collection to query.</param>
        /// <param name="result">The documents found for the collection.</param>
        internal override void Query( string collection, Dictionary<Guid, JsonDataObject> result )
        {
            // Parent results are gathered first so this level's staged changes, applied in order,
            // take precedence over them.
            this.parent.Query( collection, result );

            // Merge parent result with any transaction actions in range.
            foreach ( var action in this.actions )
            {
                if ( string.Equals( action.Collection, collection, StringComparison.OrdinalIgnoreCase ) )
                {
                    if ( action.Operation == JsonTransactionOperation.Delete )
                    {
                        result.Remove( action.ID );
                        continue;
                    }

                    if ( action.Operation == JsonTransactionOperation.Clear || action.Operation == JsonTransactionOperation.Drop )
                    {
                        result.Clear();
                        continue;
                    }

                    if ( action.Operation == JsonTransactionOperation.None )
                    {
                        continue;
                    }

                    // The staged action is itself a JsonDataObject, so it stands in for the record
                    // in the result.
                    result[action.ID] = (JsonDataObject)action;
                }
            }
        }

        /// <summary>
        /// Commit the transaction.
        /// </summary>
        public void Commit()
        {
            if ( this.database == null )
            {
                throw new InvalidOperationException();
            }

            this.database.CommitTransaction( this );
            // Clearing the database marks the transaction as finished, so a second Commit or
            // Rollback throws and Dispose does nothing.
            this.database = null;
        }

        /// <summary>
        /// Rollback the transaction.
        /// </summary>
        public void Rollback()
        {
            if ( this.database == null )
            {
                throw new InvalidOperationException();
            }

            this.database.RollbackTransaction( this );
            this.database = null;
        }

        /// <summary>
        /// Commit the provided transaction actions.
        /// </summary>
        /// <param name="actions">The transaction actions to commit.</param>
        internal override void Commit( IEnumerable<JsonTransactionAction> actions, bool rowVersion = false )
        {
            foreach ( var action in actions )
            {
                // Actions from a nested child are applied through the same merge rules, so
                // inserts, replaces and deletes fold into this transaction's list.
                this.Apply( action );
            }
        }

        /// <summary>
        /// Disposes this transaction.
        /// </summary>
        /// <param name="disposing">If disposing, commit or rollback depending on autocommit state.</param>
        protected override void Dispose( bool disposing )
        {
            // Only an explicit Dispose acts; the finalizer path does nothing, and a transaction
            // already committed or rolled back is skipped.
            if ( !disposing || this.database == null )
            {
                return;
            }

            if ( this.autoCommit )
            {
                this.Commit();
                return;
            }

            this.Rollback();
        }
    }
}
