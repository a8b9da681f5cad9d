/*
 * Matches an entry when every search term appears, case-insensitively, as a substring of some
 * searchable simple value, walking nested entries and complex values recursively. An empty term
 * list matches everything.
 */
using Galdezo.Rest.Model;
using Galdezo.Rest.QueryParser;
using System;
using System.Linq;

namespace Galdezo.Rest {
    public sealed class RestEntrySearch {
        #region Constructors
        public RestEntrySearch( RestSearchOption options ) {
            var criteria = options?.Criteria?.ToArray();

            _criteria = criteria ?? Array.Empty<string>();
        }

        #endregion

        #region Methods
        /// <summary>
        /// found is shared across the recursion, so terms may be satisfied by different properties
        /// at different depths. Only a completed set returns true, and a false result leaves the
        /// partial marks in place for the caller.
        /// </summary>
        bool _Match( bool[] found, RestEntry entry ) {
            foreach( var property in entry.Type.SearchProperties ) {
                // Missing and null values are skipped.
                if( !entry.TryGetValue( property.Name, out var value ) ) {
                    continue;
                }

                if( value == null ) {
                    continue;
                }

                if( property.Type.Type == RestValueType.Simple ) {
                    var text = value.ToString();

                    for( var i = 0; i < _criteria.Length; i++ ) {
                        // Terms already found are skipped. For example, terms ["red", "car"]
                        // against "Red Car" mark both from one value.
                        if( found[ i ] || text.IndexOf( _criteria[ i ], StringComparison.OrdinalIgnoreCase ) == -1 ) {
                            continue;
                        }

                        found[ i ] = true;

                        // Fullness is checked only after a new mark, and a full set ends the whole
                        // walk at once.
                        if( Full( found ) ) {
                            return true;
                        }
                    }

                    continue;
                }

                if( value is RestEntry childEntry ) {
                    if( _Match( found, childEntry ) ) {
                        return true;
                    }

                    continue;
                }

                // Complex values that aren't entries yet are wrapped with ToEntry before
                // searching.
                if( _Match( found, (property.Type as RestComplexType).ToEntry( value ) ) ) {
                    return true;
                }
            }

            return false;
        }

        static bool Full( bool[] found ) {
            for( var i = 0; i < found.Length; i++ ) {
                if( !found[ i ] ) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compare given entry to the defined search criteria.
        /// </summary>
        /// <param name="entry"> Entry being evaluated by search criteria. </param>
        /// <returns> Returns true if the entry satisfies the search criteria, otherwise returns false. </returns>
        public bool Match( RestEntry entry ) {
            if( _criteria.Length == 0 ) {

                return true;
            }

            // A fresh array per call keeps marks from leaking between entries.
            return _Match( new bool[ _criteria.Length ], entry );
        }
        #endregion

        #region Fields

        readonly string[] _criteria;
        #endregion
    }
}
