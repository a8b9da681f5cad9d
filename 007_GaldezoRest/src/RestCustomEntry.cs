/*
 * Builds an entry whose properties live in a name-keyed dictionary, copied either from a typed
 * backing object or parsed from a name/value map. Parsing sorts keys into entry annotations
 * ("@key"), property annotations ("name@key") and plain values. Plain values pass through Set,
 * which turns nested dictionaries into entries and collections into lists. TryReadValue is shared
 * with ModelPropertyBase for reading a declared property with a read-access check.
 */
using Galdezo.Rest.Annotations;
using Galdezo.Rest.Model;
using Galdezo.Rest.QueryParser;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Rest {
    /// <summary>
    /// Represents a resource with customizable properties, which may or may not belong to a model.
    /// </summary>
    public sealed class RestCustomEntry : RestEntry {
        #region Constructors

        internal RestCustomEntry( RestType type, object backup ) : base( type, backup ) {
            _properties = new Dictionary<string,RestProperty>( 3 );

            foreach( var property in Type.Properties ) {
                // Only declared properties that TryReadValue accepts are copied; unreadable ones
                // are absent rather than null.
                if( !TryReadValue( property, backup, out var value ) ) {
                    continue;
                }

                _properties.Add( property.Name, new RestCustomProperty( property.Name, value ) );
            }

            if( !Type.OpenType ) {
                return;
            }

            // Open types also copy every backup key, so the backup must be an IDictionary<string,
            // object> here. When a key repeats, TryAdd keeps the declared property.
            foreach( var pair in backup as IDictionary<string, object> ) {
                _properties.TryAdd( pair.Key, new RestCustomProperty( pair.Key, RestEntry.GetValue( Model.Get( pair.Value, true ), pair.Value ) ) );
            }
        }
        /// <summary>
        /// A null model gives an entry with no properties. Keys are handled in the map's
        /// enumeration order.
        /// </summary>
        internal RestCustomEntry( RestType type, IDictionary<string,object> model = null, object backup = null ) : base( type, backup ) {
            var count = model == null ? 0 : model.Count;

            _properties = new Dictionary<string,RestProperty>( count );

            if( model == null ) {
                return;
            }

            foreach( var pair in model ) {
                var name = pair.Key;
                if( name.Length > 0 && name[0] == '@' ) {
                    var key = name.Substring( 1 );

                    // A "@type" that names a complex type in the model retypes the entry, and it
                    // is still stored as an annotation below.
                    if( string.Equals( key, "type" ) ) {
                        if( pair.Value is string typeName && Model.Get( typeName ) is RestComplexType complexType ) {
                            Type = complexType;
                        }
                    }

                    // The first annotation swaps the shared empty instance for a dictionary owned
                    // by this entry.
                    if( annotations == emptyAnnotations ) {
                        annotations = new Dictionary<string,IRestAnnotation>( 1 );
                    }

                    annotations.Add( key, new RestAnnotation( key, pair.Value ) );
                    continue;
                }

                // Starting the search at index 1 skips a leading '@'. For "price@unit" the split
                // gives ["price", "unit"], and with a limit of 2, "a@b@c" gives ["a", "b@c"].
                if( name.IndexOf( '@', 1 ) != -1 ) {
                    var key = name.Split( new[] { '@' }, 2, StringSplitOptions.RemoveEmptyEntries );

                    // An annotation may come before its property's value, so a null-valued
                    // property is created now and filled when the plain key reaches Set.
                    if( !_properties.TryGetValue( key[ 0 ], out var property ) ) {
                        _properties.Add( key[ 0 ], property = new RestCustomProperty( key[ 0 ], null ) );
                    }

                    property.Set( new RestAnnotation( key[ 1 ], pair.Value ) );
                    continue;
                }

                Set( name, pair.Value );
            }
        }

        #endregion

        #region Methods

        /// <inheritdoc />
        public override IEnumerable<RestProperty> GetProperties( RestPropertyAccessFlags flags ) => _properties.Values;

        /// <summary>
        /// Set property in the entry by its name.
        /// </summary>
        /// <param name="key"> Name of the property to set. </param>
        /// <param name="value"> Value to set. </param>
        public void Set( string key, object value ) {
            if( !_properties.TryGetValue( key, out var property ) ) {
                _properties.Add( key, property = new RestCustomProperty( key, null ) );
            }

            if( value is IDictionary<string, object> dictionary ) {
                property.Value = Model.CreateEntry( value as IDictionary<string, object> );
                return;
            }

            // byte[] is excluded so binary data stays a single value instead of a list of bytes.
            if( value is ICollection collection && !( value is byte[] ) ) {
                var list = new List<object>();
                var primitiveCollection = true;

                foreach( var item in collection ) {
                    if( item is IDictionary<string, object> ) {
                        list.Add( Model.CreateEntry( item as IDictionary<string, object> ) );

                        continue;
                    }

                    list.Add( item );
                    // A single non-dictionary item marks the collection as mixed; for example,
                    // [{...}, 5] stays a List<object> holding an entry and 5.
                    primitiveCollection = false;
                }

                // Only a non-empty collection of dictionaries becomes a List<RestEntry>; an empty
                // one stays an empty List<object>.
                if( primitiveCollection && list.Count > 0 ) {
                    var converted = new List<RestEntry>( list.Count );

                    foreach( var item in list ) {
                        converted.Add( item as RestEntry );
                    }

                    property.Value = converted;
                    return;
                }

                property.Value = list;
                return;
            }

            property.Value = value;
        }
        #endregion

        #region Properties

        /// <inheritdoc />
        public override IEnumerable<RestProperty> Properties => _properties.Values;

        /// <inheritdoc />
        /// <summary>
        /// Get or set property in the entry by its name.
        /// </summary>
        /// <param name="name"> Name of the property to set. </param>
        /// <returns> Property instance or <see langword="null"/> if the property does not exist. </returns>
        public override RestProperty this[ string name ] {
            get => _properties.TryGetValue( name, out var returnValue ) ? returnValue : null;
            set => Set( name, value );
        }

        #endregion


        #region Fields

        private readonly Dictionary<string, RestProperty> _properties;

        #endregion

        /// <summary>
        /// Returns false with a null cache when the property, its type or read access is missing.
        /// Otherwise it reads the raw value and converts it through GetValue for the property's
        /// type.
        /// </summary>
        internal static bool TryReadValue( RestPropertyType property, object backup, out object cache ) {
            if( property == null || property.Type == null || ( property.Access & RestPropertyAccessFlags.Read ) == 0 ) {
                cache = null;

                return false;
            }

            cache = GetValue( property.Type, property.GetValue( backup ) );

            return true;
        }
    }
}
