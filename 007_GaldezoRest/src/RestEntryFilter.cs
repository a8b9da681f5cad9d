using Galdezo.Rest.Model;
using Galdezo.Rest.QueryParser;
using System;

// ReSharper disable InconsistentNaming

namespace Galdezo.Rest {
    /// <summary>
    /// Represents a filter that can be applied to discard unwanted entries.
    /// </summary>
    public sealed class RestEntryFilter {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RestEntryFilter" /> class.
        /// </summary>
        /// <param name="options"> Unparsed filter expression that should be applied to the collection. </param>
        public RestEntryFilter( RestFilterOption options ) {
            _expression = options;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RestEntryFilter" /> class.
        /// </summary>
        /// <param name="model"> Model being filtered. </param>
        /// <param name="filter"> Expression on how to filter the models. Expression follows same structure as JSON (eg. <code>true</code>, <code>false</code>, <code>null</code>, <code>items/id</code>, and <code>exp(and,items/id eq 1,items/id1 eq 2)</code>). </param>
        public RestEntryFilter( RestModel model, string filter ) {
            var tokenizer = new QueryTokenizer( filter, ParseMode.Default );

            _expression = RestFilterOption.ParseFilter( model, tokenizer, RestPathOption.AllowCustomPath );
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RestEntryFilter" /> class.
        /// </summary>
        /// <param name="type"> Entity type being filtered. </param>
        /// <param name="filter"> Expression on how to filter the models. Expression follows same structure as JSON (eg. <code>true</code>, <code>false</code>, <code>null</code>, <code>items/id</code>, and <code>exp(and,items/id eq 1,items/id1 eq 2)</code>). </param>
        public RestEntryFilter( RestType type, string filter ) {
            var tokenizer = new QueryTokenizer( filter, ParseMode.Default );

            _expression = RestFilterOption.ParseComplexFilter( type as RestComplexType, tokenizer, RestPathOption.AllowCustomPath );
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Escape OData-specific characters in search terms.
        /// </summary>
        /// <param name="input"> String to escape. </param>
        /// <returns> Escaped value. </returns>
        public static string EscapeString( string input ) => input.Replace( "'", "''" );

        #endregion


        #region Methods

        /// <summary>
        /// Optimizes the current filter to faster perform the filtering operation.
        /// </summary>
        /// <param name="entry"> Example of the model being filtered. </param>
        /// <returns> Optimized filter. </returns>
        public RestEntryFilter Optimize( RestEntry entry ) => new RestEntryFilter( _expression.Optimize( entry ) );

        /// <summary>
        /// Compare given entry to the defined filter.
        /// </summary>
        /// <param name="entry"> Entry being evaluated in the filter. </param>
        /// <returns> Returns true if the entry satisfies the filtering requirements or the filter is empty, otherwise returns false. </returns>
        /// <exception cref="RestBadRequestException"> Thrown if the expression returned value other than null or boolean. </exception>
        public bool Match( RestEntry entry ) => Match( entry, RestFilterFlags.Default );

        /// <summary>
        /// Compare given entry to the defined filter.
        /// </summary>
        /// <param name="entry"> Entry being evaluated in the filter. </param>
        /// <param name="flags"> Flags that may alter the flags filtering outcome or even the verbosity of the engine. </param>
        /// <returns> Returns true if the entry satisfies the filtering requirements or the filter is empty, otherwise returns false. </returns>
        /// <exception cref="RestBadRequestException"> Thrown if the expression returned value other than null or boolean. </exception>
        public bool Match( RestEntry entry, RestFilterFlags flags ) {
            if( _expression == null ) {
                return true;
            }

            object outcome;

            try {
                outcome = _expression.Expression.Evaluate( entry, null, flags );
            } catch( RestMissingPropertyException ) when ( ( flags & RestFilterFlags.SkipMissingProperties ) == RestFilterFlags.SkipMissingProperties ) {
                outcome = ( flags & RestFilterFlags.IncludeMissingProperties ) == RestFilterFlags.IncludeMissingProperties;
            }

            if( outcome == null ) {
                return false;
            }

            if( outcome.GetType() == typeof( bool ) ) {
                return (bool)outcome;
            }

            throw new RestBadRequestException( "Filter expression returned unexpected value. Filtering expression must return either true or false." );
        }

        #endregion

        #region Fields

        private readonly RestFilterOption _expression;

        #endregion
    }
}
