/*
 * Base class for the module's cmdlets. It resolves a connection context at each stage, passes it
 * to the overridable Preprocess, ProcessRecord and Postprocess hooks, and turns any exception they
 * throw into a terminating PowerShell error. Derived cmdlets write output through WriteObject
 * overloads that first pass objects through Types.Entity.NewEntity. It also provides helpers that
 * turn wildcards into regular expressions, merge arrays into lists without duplicates, and build a
 * filter string from a search pattern and a set of property values.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Text.RegularExpressions;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;

namespace Galdezo.Server.PowerShell.Commands
{
    /// <summary>
    /// Provides a class to be used as a base class for all cmdlets in the Galdezo module.
    /// </summary>
    public partial class BaseCmdlet : Cmdlet
    {
        /// <summary>
        /// Backs the optional GaldezoContext parameter; when it is null, each stage falls back to
        /// GaldezoContext.Current.
        /// </summary>
        private GaldezoContext context;

        /// <summary>
        /// Specifies the Galdezo connection context to use for all requests sent from the Galdezo module. If this parameter is not assigned, the default session established by Connect-Galdezo is used.
        /// </summary>
        [Parameter, ValidateNotNull]
        public GaldezoContext GaldezoContext { get => context; set => context = value; }

        protected sealed override void BeginProcessing()
        {
            // Only this stage checks that a context exists, so a missing connection stops the
            // cmdlet before any record is processed; the later stages use the same fallback
            // without a check. GaldezoContext.Current binds to the static member of the type, even
            // though a property has the same name.
            try { Preprocess( GaldezoContext ?? GaldezoContext.Current ?? throw new ArgumentException( "You have not established a connection to any Galdezo Server. Use Connect-Galdezo and specify the address, credentials and thrumbprint to establish a connection.", nameof( GaldezoContext ) ) ); }
            catch ( Exception exception ) { ThrowTerminatingError( exception ); }
        }

        protected sealed override void ProcessRecord()
        {
            try { ProcessRecord( GaldezoContext ?? GaldezoContext.Current ); }
            catch ( Exception exception ) { ThrowTerminatingError( exception ); }
        }

        protected sealed override void EndProcessing()
        {
            try { Postprocess( GaldezoContext ?? GaldezoContext.Current ); }
            catch ( Exception exception ) { ThrowTerminatingError( exception ); }
        }

        /// <summary>
        /// Wraps any exception in an ErrorRecord whose error ID is the exception's type name, with
        /// category NotSpecified and no target object, and stops the pipeline.
        /// </summary>
        private void ThrowTerminatingError( Exception exception )
        {
            ThrowTerminatingError( new ErrorRecord( exception, exception.GetType( ).Name, ErrorCategory.NotSpecified, null ) );
        }

        protected virtual void Preprocess( GaldezoContext context )
        {
        }

        protected virtual void ProcessRecord( GaldezoContext context )
        {
        }

        protected virtual void Postprocess( GaldezoContext context )
        {
        }

        private object Unwrap( object pobj )
        {
            return Types.Entity.NewEntity( pobj );
        }

        /// <summary>
        /// Writes a PowerShell object to the PowerShell pipeline.
        /// </summary>
        /// <param name="obj">Specifies the object to write to the pipeline.</param>
        protected void WriteObject( object obj )
        {
            obj = Unwrap( obj );
            base.WriteObject( obj );
        }

        /// <summary>
        /// Writes a PowerShell object to the PowerShell pipeline.
        /// </summary>
        /// <param name="obj">Specifies the object to write to the pipeline.</param>
        /// <param name="enumerate">Specifies whether a collection should be written.</param>
        protected void WriteObject( object obj, bool enumerate )
        {
            // In this overload only enumerables are unwrapped, element by element, into a new
            // list; any other object is written as it is.
            if ( obj is System.Collections.IEnumerable e )
            {
                var trans = new List<object>( );

                foreach ( var element in e )
                    trans.Add( Unwrap( element ) );

                obj = trans;
            }

            base.WriteObject( obj, enumerate );
        }

        /// <summary>
        /// Converts a wildcard string to a RegEx search pattern.
        /// </summary>
        /// <param name="pattern">Specifies the wildcard string to convert.</param>
        /// <returns>A string containing the provided wildcard string as an RegEx expression.</returns>
        protected string WildcardToRegex( string pattern )
        {
            // Escaping first keeps regex characters in the input literal; then the escaped *
            // becomes .* and ? becomes ., and the anchors force a whole-string match. For example,
            // web* becomes ^web.*$ and a?c becomes ^a.c$.
            return "^" + Regex.Escape( pattern ).Replace( @"\*", ".*" ).Replace( @"\?", "." ).Replace( @"\;", "|" ) + "$";
        }

        /// <summary>
        /// Appends each value not already in list and returns that same list; a null array leaves
        /// it unchanged.
        /// </summary>
        internal List<T> AddToList<T> ( T[] values, List<T> list )
        {
            if ( values == null )
                return list;

            var array = values;

            for ( int i = 0; i < array.Length; i++ )
            {
                T item = array[ i ];

                if ( !list.Contains( item ) )
                    list.Add( item );
            }

            return list;
        }

        /// <summary>
        /// Builds a filter expression in query["filter"]: first a name match from search, then one
        /// group per parameter key joined by and, with that key's values joined by or. For
        /// parameters {type: [A, B]} and no prior filter, the result is ((tolower(type) eq a  or
        /// tolower(type) eq b )).
        /// </summary>
        internal Dictionary<string, object> GetQuery( Dictionary<string, Array> parameters, Dictionary<string, object> query = null, string search = null )
        {
            if ( search != null )
                query[ "filter" ] = "(name eq '" + WildcardToRegex( search.ToLower( ) ) + "')";

            if ( parameters.Count > 0 )
            {
                // An existing filter, such as the one from search, is separated from the parameter
                // groups by a comma.
                if ( query.ContainsKey( "filter" ) )
                    query[ "filter" ] = query[ "filter" ]?.ToString( ) + ",";

                else
                    query[ "filter" ] = "(";

                int indexA = 0;

                foreach ( var parameter in parameters.Keys )
                {
                    indexA += 1;

                    if ( indexA > 1 )
                        query[ "filter" ] = query[ "filter" ]?.ToString( ) + " and ";

                    query[ "filter" ] = query[ "filter" ]?.ToString( ) + "(";

                    int indexB = 0;

                    foreach ( object value in parameters[ parameter ] )
                    {
                        indexB += 1;

                        if ( indexB > 1 )
                            query[ "filter" ] = query[ "filter" ]?.ToString( ) + " or ";

                        string parameterTransformed = parameter;

                        // Bool and int values are compared against the raw property name; any
                        // other value is compared against its lowercased form, which matches the
                        // lowercased value written below.
                        if ( !(value is bool) && !(value is int) )
                            parameterTransformed = "tolower(" + parameter + ")";

                        // An array value becomes a parenthesised or-list of comparisons against
                        // the raw property name, and its items are not lowercased.
                        if ( value is Array )
                        {
                            query[ "filter" ] = query[ "filter" ]?.ToString( ) + "(";

                            int indexC = 0;

                            foreach ( object item in (value as Array) )
                            {
                                indexC += 1;

                                if ( indexC > 1 )
                                    query[ "filter" ] = query[ "filter" ]?.ToString( ) + " or ";

                                query[ "filter" ] = query[ "filter" ] + parameter + " eq " + item?.ToString( ) + "";
                            }

                            query[ "filter" ] = query[ "filter" ]?.ToString( ) + ")";
                        }
                        else
                        {
                            query[ "filter" ] = query[ "filter" ] + parameterTransformed + " eq " + value.ToString( ).ToLower( ) + " ";
                        }
                    }

                    query[ "filter" ] = query[ "filter" ]?.ToString( ) + ")";
                }

                query[ "filter" ] = query[ "filter" ]?.ToString( ) + ")";
            }

            return query;
        }
    }
}
