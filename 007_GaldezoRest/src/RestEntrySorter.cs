using Galdezo.Rest.QueryParser;
using System;
using System.Collections.Generic;

namespace Galdezo.Rest {
    /// <summary>
    ///   Comparator for <see cref="Galdezo.Rest.RestEntry"/> objects.
    /// </summary>
    /// <remarks> Can be used to sort entries based on a property value (or a chain of properties). </remarks>
    public sealed class RestEntrySorter {
        #region Classes

        internal class EntryComparer : IComparer<RestEntry> {
            private readonly RestEntrySorter _converter;

            internal EntryComparer( RestEntrySorter converter ) => _converter = converter;

            public int Compare( RestEntry x, RestEntry y ) => _converter.CompareEntries( x, y );
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RestEntrySorter"/> class.
        /// </summary>
        /// <param name="options"> Orderings that the comparator should use when comparing two entities. </param>
        public RestEntrySorter( RestOrderByOption options ) => _order = options;

        #endregion

        #region Methods

        internal int CompareEntries( RestEntry a, RestEntry b ) {
            var item = _order;

            var outcome = 0;

            for( ; item != null; item = item.ThenBy ) {
                var left = item.Expression.Evaluate( item.Direction == RestOrderByDirection.Asc ? a : b, null, RestFilterFlags.Default );
                var right = item.Expression.Evaluate( item.Direction == RestOrderByDirection.Desc ? a : b, null, RestFilterFlags.Default );

                if( left == null ) {
                    outcome = right != null ? -1 : 0;
                } else if( right == null ) {
                    outcome = 1;
                } else if( left.GetType() == typeof( string ) ) {
                    outcome = StringComparer.OrdinalIgnoreCase.Compare( left, right );
                } else if( left.GetType().IsEnum ) {
                    outcome = StringComparer.OrdinalIgnoreCase.Compare( left.ToString(), right.ToString() );
                } else {
                    if( left is IComparable c1 ) {
                        outcome = c1.CompareTo( right );
                    }
                }

                if( outcome != 0 ) {
                    break;
                }
            }

            return outcome;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Determines whether or not the sorting is performed.
        /// </summary>
        public bool Enabled => _order != null;

        public IComparer<RestEntry> Comparer => new EntryComparer( this );

        #endregion

        #region Fields

        private readonly RestOrderByOption _order;

        #endregion
    }
}
