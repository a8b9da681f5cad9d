using System.Collections;
using System.Collections.Generic;

namespace Galdezo.Json.Db
{
    /// <summary>
    /// A query for a JSON database.
    /// </summary>
    public abstract class JsonQuery
    {
        /// <summary>
        /// The field to run the query on.
        /// </summary>
        protected readonly string field;

        /// <summary>
        /// Runs the query on the provided data objects.
        /// </summary>
        /// <param name="objects">The data objects to query.</param>
        internal abstract IEnumerable<JsonDataObject> Filter( IEnumerable<JsonDataObject> objects );

        /// <summary>
        /// Constructor for abstract JsonQuery class.
        /// </summary>
        /// <param name="field">The field to run the query on.</param>
        internal JsonQuery( string field )
        {
            // The field is fixed at construction; combining queries such as And and Or pass no
            // field of their own.
            this.field = field;
        }

        /// <summary>
        /// Returns a JSON query from a disjunction of the provided queries.
        /// </summary>
        /// <param name="queries">The queries to merge.</param>
        public static JsonQuery Or( params JsonQuery[] queries )
        {
            // The queries are passed on as given; an empty argument list gives an empty array, not
            // null.
            return new JsonDisjunctionQuery( queries );
        }

        /// <summary>
        /// Returns a JSON query from a conjunction of the provided queries.
        /// </summary>
        /// <param name="queries">The queries to merge.</param>
        public static JsonQuery And( params JsonQuery[] queries )
        {
            return new JsonConjunctionQuery( queries );
        }

        /// <summary>
        /// Returns a query to check if the provided field contains any of the provided values.
        /// </summary>
        /// <param name="field">The field to match with.</param>
        /// <param name="values">The values to match with.</param>
        public static JsonQuery Contains( string field, params object[] values )
        {
            // A params call with a single array argument uses that array as the value list, not as
            // one value.
            return new JsonFieldContainsQuery( field, values );
        }

        /// <summary>
        /// Returns a query to check if the provided field contains any of the provided values.
        /// </summary>
        /// <param name="field">The field to match with.</param>
        /// <param name="values">The values to match with.</param>
        public static JsonQuery Contains( string field, IEnumerable values )
        {
            // Any sequence, including a string, which yields its characters, is copied once into
            // an array, so later changes to the source do not change the query. The starting
            // capacity of 32 only sizes the buffer and does not cap the count.
            List<object> values_list = new List<object>( 32 );
            foreach ( var value in values )
            {
                values_list.Add( value );
            }

            return new JsonFieldContainsQuery( field, values_list.ToArray() );
        }

        /// <summary>
        /// Returns a query to check if the provided field does not contain any of the provided values.
        /// </summary>
        /// <param name="field">The field to match with.</param>
        /// <param name="values">The values to match with.</param>
        public static JsonQuery NotContains( string field, params object[] values )
        {
            return new JsonFieldNotContainsQuery( field, values );
        }

        /// <summary>
        /// Returns a query to check if the provided field does not contain any of the provided values.
        /// </summary>
        /// <param name="field">The field to match with.</param>
        /// <param name="values">The values to match with.</param>
        public static JsonQuery NotContains( string field, IEnumerable values )
        {
            // Like Contains, the sequence is copied into an array when the query is built.
            List<object> values_list = new List<object>( 32 );
            foreach ( var value in values )
            {
                values_list.Add( value );
            }

            return new JsonFieldNotContainsQuery( field, values_list.ToArray() );
        }

        /// <summary>
        /// Returns a query to check if the provided field matches the provided value.
        /// </summary>
        /// <param name="field">The field to match with.</param>
        /// <param name="value">The value to match with.</param>
        public static JsonQuery Equal( string field, object value )
        {
            return new JsonFieldCompareQuery( field, value );
        }

        /// <summary>
        /// Returns a query to check if the provided field does not match the provided value.
        /// </summary>
        /// <param name="field">The field to match with.</param>
        /// <param name="value">The value to match with.</param>
        public static JsonQuery NotEqual( string field, object value )
        {
            return new JsonFieldNotCompareQuery( field, value );
        }

        /// <summary>
        /// Runs the query on the provided data objects using the provided collection index.
        /// </summary>
        /// <param name="index">The collection index to use.</param>
        /// <param name="objects">The data objects to query.</param>
        internal virtual IEnumerable<JsonDataObject> Execute( JsonCollectionIndex index, IEnumerable<JsonDataObject> objects )
        {
            // By default the index is ignored and a full scan is run; subclasses override this to
            // use the index.
            return this.Filter( objects );
        }
    }
}
