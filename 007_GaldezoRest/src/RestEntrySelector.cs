using Galdezo.Rest.Model;
using Galdezo.Rest.QueryParser;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Rest {
    /// <summary>
    /// Represents instructions on how to serialize the entry.
    /// </summary>
    public sealed class RestEntrySelector {
        #region Constructors

        private static readonly RestEntrySelector _wildcardSelector = new RestEntrySelector( true );

        private RestEntrySelector( bool wildcard ) => _wildcard = wildcard;

        /// <summary>
        /// Initializes a new instance of the <see cref="RestEntrySelector" /> class.
        /// </summary>
        /// <param name="properties"> Properties that should be included when transporting the entry. </param>
        public RestEntrySelector( IEnumerable<string> properties ) {
            foreach( var property in properties ) {
                _properties[ property ] = null;
            }
        }

        private RestEntrySelector( RestPath path, ExpandQuery query ) : this( query.ParseSelectAndExpand() ) {
            Path = path;

            Query = query;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RestEntrySelector" /> class.
        /// </summary>
        /// <param name="options"> Properties that should be included when transporting the entry. </param>
        public RestEntrySelector( RestSelectAndExpandOption options ) {
            _wildcard = options?.Wildcard ?? true;

            if( options != null ) {
                foreach( var item in options.Selected ) {
                    var selector = this;

                    foreach( var segment in item.Path.Segments ) {
                        if( selector._properties.TryGetValue( segment.Name, out var child ) && child != null ) {
                            selector = child;
                            continue;
                        }

                        RestEntrySelector value = null;

                        if( segment is RestPathCastSegment ) {
                            continue;
                        }

                        if( segment != item.Path.Last ) {
                            value = new RestEntrySelector( item is RestExpandPath );
                        } else {
                            if( item is RestExpandPath expandPath ) {
                                value = new RestEntrySelector( new RestPath( new[] { segment } ), new ExpandQuery( expandPath ) );
                            }
                        }

                        selector._properties[ segment.Name ] = value;
                        selector = value;
                    }
                }
            }
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Selects everything.
        /// </summary>
        public static RestEntrySelector Wildcard => _wildcardSelector;

        #endregion

        #region Methods

        internal bool TryGetChildSelector( RestProperty property, out RestEntrySelector subselector ) {
            if( _properties.TryGetValue( property.Name, out subselector ) ) {
                subselector = subselector ?? _wildcardSelector;

                return true;
            }

            if( _wildcard ) {
                subselector = _wildcardSelector;

                return true;
            }

            return false;
        }
        #endregion


        #region Properties

        /// <summary>
        /// Head of the select path.
        /// </summary>
        public RestPath Path { get; }

        /// <summary>
        /// Query for the expanded navigation property.
        /// </summary>
        public RestQuery Query { get; }

        /// <summary>
        /// Determines whether or not the selected property should be expanded.
        /// </summary>
        public bool Expand => !( Query is null );

        #endregion


        #region Fields

        private readonly Dictionary<string, RestEntrySelector> _properties = new Dictionary<string, RestEntrySelector>();
        private readonly bool _wildcard;

        #endregion
    }
}
