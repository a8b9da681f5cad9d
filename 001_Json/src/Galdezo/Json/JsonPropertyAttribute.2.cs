using System;

namespace Galdezo.JSON {
	/// <summary>Allows customization of property behavior in Galdezo.JSON's
	/// operation.
	/// Use to override the default serialization contract. Alternatively,
	/// JsonObject attributes can be used on the class definition.</summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field |
		AttributeTargets.Parameter,	AllowMultiple = false)]
	public class JsonPropertyAttribute: Attribute {
		/// <summary>Gets or sets the name of the property.</summary>
		public string Name { get { return _name; } set { _name = value; } }
		
		internal bool _required;
		internal string _name;
		internal bool _transform;
		
		/// <summary>True/False whether the domain type must have a corresponding
		/// member in the serialized object.</summary>
		/// <remarks>Since JavaScript is not a strongly typed language, Galdezo.JSON
		/// really can't know if a type must be necessarily stored as an Array
		/// when parsed. Thus, don't use with general purpose types such as IEnumerable
		/// or members of type Object, dynamic structures such as ExpandoObject, or
		/// Nullable; instead decorate the destination container type only.
		/// Likewise, avoid using in conjunction with strings. Galdezo.JSON requires
		/// strings to have null values, since a null string (in C#) should
		/// produce a consistent result when serializing/parsing.</remarks> 
		public bool Required { get { return _required; } set { _required = value;
			} }

		internal IgnoreCondition _ignore;
		/// <summary>Controls how to members are to be ignored, if at all.</summary>
		public IgnoreCondition Ignore { get { return _ignore; } set { _ignore =
			value; } }

		/// <summary>Associates a transform function with this type definition. If
		/// used, and the WithTransform or ToTransform flags set on the writer or
		/// reader object, Galdezo.JSON will utilize the function before and/or
		/// after parsing and before and/or after serializing that type, regardless
		/// of the context where it's used (i.e. it's also a type converter).</summary>
		public bool Transform {	get { return _transform; } set { _transform =
			value; } }

		internal DictionaryFormat? _dictionaryFormat;
		/// <summary>Gets or sets the way to serialize a dictionary type. When not
		/// set, returns auto format, choosing the object format wherever possible,
		/// otherwise array of key/value pairs.</summary>
		public DictionaryFormat DictionaryFormat {
			get { return _dictionaryFormat != null ? (DictionaryFormat)
			_dictionaryFormat : DictionaryFormat.Auto; }
			set { _dictionaryFormat = value; }
		}
	}
}
