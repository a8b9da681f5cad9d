using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.Json.Db
{
    /// <summary>
    /// A data object that is stored in a JSON database.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    internal class JsonDataObject
    {
        /// <summary>
        /// Json field for data object id.
        /// </summary>
        [JsonProperty(Name = "i", Required = true)]
        protected readonly Guid id;

        /// <summary>
        /// Json field for data object document.
        /// </summary>
        [JsonProperty(Name = "d", Ignore = IgnoreCondition.WhenNull)]
        protected Dictionary<string, object> document;

        /// <summary>
        /// The id of the data object.
        /// </summary>
        internal Guid ID
        {
            get
            {
                return this.id;
            }
        }

        /// <summary>
        /// The document of the data object.
        /// </summary>
        internal Dictionary<string, object> Document
        {
            get
            {
                return this.document;
            }

            set
            {
                this.document = value;
            }
        }

        /// <summary>
        /// Protected constructor for the JSON data object.
        /// </summary>
        /// <param name="id">The data object id.</param>
        protected JsonDataObject( Guid id )
        {
            // The id is readonly, so it is fixed at construction and identifies the object for its
            // whole life.
            this.id = id;
            // A new object starts with no document; callers must set one before GetFieldValue,
            // Compare, Contains or GetHashCode, which all read the dictionary without a null
            // check.
            this.document = null;
        }

        /// <summary>
        /// Copy constructor for an instance of a JSON data object.
        /// </summary>
        /// <param name="original">The instance to copy from.</param>
        internal JsonDataObject( JsonDataObject original )
        {
            // Only the id is carried over; the document stays null until the caller assigns one.
            this.id = original.id;
        }

        /// <summary>
        /// Sets the provided data as this data objects document.
        /// </summary>
        /// <typeparam name="T">The type of data to set.</typeparam>
        /// <param name="data">The data to set.</param>
        internal void SetObject<T>( T data )
        {
            // If the serializer does not produce a dictionary for the data, for example for a
            // plain number or string, the "as" cast leaves the document null.
            this.document = JsonSerializer.ToObject( data, JsonDatabase.ObjectContract ) as Dictionary<string, object>;
        }

        /// <summary>
        /// Returns a document from provided input data.
        /// </summary>
        /// <typeparam name="T">The type of data to convert from.</typeparam>
        /// <param name="data">The data to convert.</param>
        internal static Dictionary<string, object> ToDocument<T>( T data )
        {
            return JsonSerializer.ToObject( data, JsonDatabase.ObjectContract ) as Dictionary<string, object>;
        }

        /// <summary>
        /// Checks if the provided document is different from the one that exists in this data object.
        /// </summary>
        /// <param name="document">The document to compare.</param>
        internal bool IsDifferent( Dictionary<string, object> document )
        {
            // Both sides are serialized with the same settings and compared ordinally, so any
            // difference in the JSON text, including key order, counts as a change.
            string value_is = JsonSerializer.ToString( document, JsonDatabase.ObjectContract );
            string value_was = JsonSerializer.ToString( this.document, JsonDatabase.ObjectContract );

            return !string.Equals( value_is, value_was, StringComparison.Ordinal );
        }

        /// <summary>
        /// Gets the data object document as an instance of provided type.
        /// </summary>
        /// <typeparam name="T">The type to convert the document to.</typeparam>
        internal T ToObject<T>()
        {
            return JsonSerializer.FromJSON<T>( this.document, JsonDatabase.ObjectContract );
        }

        /// <summary>
        /// Gets the value of the provided document field.
        /// </summary>
        /// <param name="field">The field to get the value of.</param>
        internal object GetFieldValue( string field )
        {
            object value = null;
            this.document.TryGetValue( field, out value );

            return value;
        }

        /// <summary>
        /// Compares the provided field with a value to check if they are equal.
        /// </summary>
        /// <param name="field">The field to get from the object.</param>
        /// <param name="value">The value to compare.</param>
        internal bool Compare( string field, object value )
        {
            object value_is;
            this.document.TryGetValue( field, out value_is );

            // A missing field reads as null, so a null value matches both an absent field and a
            // field holding null.
            if ( value == null || value_is == null ) // Handle null values.
            {
                return value == value_is;
            }

            Type type_is = value_is.GetType();
            Type type_was = value.GetType();

            // Directly check value if type is same, unless it's string.
            if ( type_is == type_was && type_is != typeof( string ) ) // (case-sensitive compare)
            {
                // Same-typed non-strings use Equals, so 1 and 1 of one numeric type match exactly.
                return object.Equals( value_is, value );
            }

            // Convert to string and compare otherwise
            return string.Equals( value_is.ToString(), value.ToString(), StringComparison.Ordinal );
        }

        /// <summary>
        /// Compares the provided object with this object to check if it has the same value in the provided fields.
        /// </summary>
        /// <param name="fields">The fields to compare.</param>
        /// <param name="obj">The object to compare.</param>
        internal bool Compare( string[] fields, JsonDataObject obj )
        {
            // Fields are checked in order and the first mismatch stops the loop; an empty field
            // list always returns true.
            foreach ( string field in fields )
            {
                if ( !this.Compare( field, obj.GetFieldValue( field ) ) )
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks if the value of provided document field is a member of the provided values.
        /// </summary>
        /// <param name="field">The field to check.</param>
        /// <param name="values">The values to check.</param>
        internal bool Contains( string field, object[] values )
        {
            object value_is;
            this.document.TryGetValue( field, out value_is );

            // The field's type is read once, outside the loop, because it is the same for every
            // candidate value.
            Type type_is = value_is != null ? value_is.GetType() : null;

            // Go through each provided value and compare.
            foreach ( var value_was in values )
            {
                // Value is null check.
                if ( value_was == null || value_is == null )
                {
                    // A null candidate matches only a missing or null field; any other pairing
                    // with null skips to the next candidate.
                    if ( value_was == value_is )
                    {
                        return true;
                    }

                    continue;
                }

                // Compare values.
                Type type_was = value_was.GetType();
                bool result = false;
                if ( type_is == type_was && type_is != typeof( string ) ) // Directly check value if type is same. (case-sensitive compare)
                {
                    result = object.Equals( value_is, value_was );
                }
                else // Convert to string and compare.
                {
                    result = string.Equals( value_is.ToString(), value_was.ToString(), StringComparison.Ordinal );
                }

                if ( result )
                {
                    return true;
                }
            }

            // An empty value list never matches.
            return false;
        }

        /// <summary>
        /// Returns a hash code from the values of the fields contained in this document.
        /// </summary>
        /// <param name="fields">The field to get values from.</param>
        internal int GetHashCode( params string[] fields )
        {
            int value = 0;
            for ( int i = 0; i < fields.Length; i++ )
            {
                object value_is;
                this.document.TryGetValue( fields[i], out value_is );

                // Each field's hash is weighted by its position times 33, so the same values in a
                // different field order give a different sum. Because the weight for index 0 is 0,
                // the first field never affects the result: for fields a and b the result is
                // hash(b) * 1 * 33. A missing field counts as 1 before weighting, and the sum may
                // overflow and wrap in the default unchecked context.
                value += ( value_is != null ? value_is.ToString().GetHashCode() : 1 ) * i * 33;
            }

            return value;
        }
    }
}
