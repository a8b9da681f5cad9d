using Galdezo.Json;
using System;

namespace Galdezo.Json.Db
{
    /// <summary>
    /// A transaction action for a transaction.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    internal class JsonTransactionAction : JsonDataObject
    {
        /// <summary>
        /// Json field for transaction collection.
        /// </summary>
        [JsonProperty( Name = "c", Required = true )]
        private string collection;

        /// <summary>
        /// Json field for transaction operation.
        /// </summary>
        [JsonProperty( Name = "o", Required = true )]
        private JsonTransactionOperation operation;

        /// <summary>
        /// Gets the collection of this transaction action.
        /// </summary>
        internal string Collection
        {
            get
            {
                return this.collection;
            }
        }

        /// <summary>
        /// Gets or sets the operation of this transaction action.
        /// </summary>
        internal JsonTransactionOperation Operation
        {
            get
            {
                return this.operation;
            }

            set
            {
                this.operation = value;
            }
        }

        #region Initializers

        /// <summary>
        /// Constructor for Json transaction action that initializes an Insert transaction with a new id.
        /// </summary>
        /// <param name="collection">The collection to initialize with.</param>
        internal JsonTransactionAction( string collection )
            : base( Guid.NewGuid() )
        {
            // A new id is generated for each insert, so two inserts never share an id.
            this.collection = collection;
            this.operation = JsonTransactionOperation.Insert;
        }

        /// <summary>
        /// Constructor for Json transaction action that initializes a Replace transaction based on an existing data object.
        /// </summary>
        /// <param name="collection">The collection of the data object.</param>
        /// <param name="original">The original data object.</param>
        internal JsonTransactionAction( string collection, JsonDataObject original )
            : base( original )
        {
            // The copy constructor takes only the id, so the replace starts without a document
            // until one is assigned.
            this.collection = collection;
            this.operation = JsonTransactionOperation.Update;
        }

        /// <summary>
        /// Constructor for Json transaction action that initializes a transaction for an existing data object id.
        /// </summary>
        /// <param name="collection">The collection of the data object.</param>
        /// <param name="id">The id of the data object.</param>
        /// <param name="operation">The operation of the transaction action.</param>
        internal JsonTransactionAction( string collection, Guid id, JsonTransactionOperation operation = JsonTransactionOperation.Delete )
            : base( id )
        {
            this.collection = collection;
            // Defaults to Delete, which needs only the id and collection.
            this.operation = operation;
        }

        /// <summary>
        /// Constructor for Json transaction action that initializes a collection-wide operation, such as a clear or a row version mark.
        /// </summary>
        /// <param name="operation">The operation of the transaction action.</param>
        /// <param name="collection">The collection the operation applies to.</param>
        internal JsonTransactionAction( JsonTransactionOperation operation, string collection )
            : base( Guid.NewGuid() )
        {
            this.collection = collection;
            this.operation = operation;
        }

        #endregion
    }
}
