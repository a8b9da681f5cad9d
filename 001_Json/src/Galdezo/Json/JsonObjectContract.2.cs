using System;

namespace Galdezo.JSON {
	/// <summary>Contains the description of a class as a <code>JSON</code> object,
	/// it's used by the converters and the serializers</summary>
	public class JsonObjectContract {
		/// <summary>Gets or sets which members of type are to be serialized.</summary>
		public MemberSerialization MemberSerialization {
			get { return _memberSerialization; }
			set {
				_memberSerialization = value;
				_property._ignore = value == MemberSerialization.OptIn ?
										IgnoreCondition.Ignore : IgnoreCondition.Never;
			}
		}

		/// <summary>Gets or sets the method to call to construct the type
		/// represented by this contract.</summary>
		public CallConstructor CallConstructor { get { return _constructor; }
			set { _constructor = value; } }
		
		/// <summary>Gets or sets how to serialize a dictionary type represented by
		/// this contract: as an array of key/value pairs, or as an object where the
		/// keys are member names.</summary>
		public DictionaryFormat DictionaryFormat { get { return _dictionaryFormat; }
			set { _dictionaryFormat = value; } }
		
		/// <summary>Gets or sets a transform function for this contract.</summary>
		public Func<JsonDirection, object, object> Transform { get { return _transform; }
			set { _transform = value; } }

		/// <summary>Gets or sets the name transformation mechanism. Defaults to
		/// null, which keeps names unaltered.</summary>
		public JsonNameConverter NameConversion {
			get { return _converter; }
			set { _converter = value; }
		}
		
		/// <summary>Creates a new instance of this class.</summary>
		public JsonObjectContract() {
			_property = new JsonPropertyAttribute() {
				Required = false, Name = null,
				_ignore = _memberSerialization == MemberSerialization.OptIn ?
							IgnoreCondition.Ignore : IgnoreCondition.Never };
		}
		/// <summary>Sets the JSON object's serialization method and name converter.
		/// </summary>
		/// <param name="member">Serialization method. OptIn to use
		/// [JsonProperty] attributes or OptOut to serialize public (readonly) fields and properties</param>
		/// <param name="converter">Name converter, defaults to null (names unaltered)</param>
		public JsonObjectContract(MemberSerialization member,
			JsonNameConverter converter = null): this() {
			MemberSerialization = member;
			NameConversion = converter;
		}

		/// <summary>Creates a copy of the specified Json object contract.</summary>
		/// <param name="from">Json object contract used to create the new
		/// instance.</param>
		internal JsonObjectContract(JsonObjectContract from) {
			_property = new JsonPropertyAttribute() {
				Required = from._property._required, Name = from._property._name,
				_ignore = from._property._ignore, _transform = from._property._transform,
				_dictionaryFormat = from._property._dictionaryFormat };
			_memberSerialization = from._memberSerialization;
			_constructor = from._constructor;
			_dictionaryFormat = from._dictionaryFormat;
			_converter = from._converter;
			_transform = from._transform;
		}
		
		internal string Convert(string input) {
			if (input == null || _converter == null)
				return input;
			else
				return _converter.Convert(input);
		}
		/// <summary>Contains a unique string that identifies the most important
		/// settings of the contract.</summary>
		internal string TypeId { get {
			return _memberSerialization.ToString() + "/" +
				(_converter == null ? "null" : _converter.GetType().ToString());
		} }


		internal readonly JsonPropertyAttribute _property;
		private MemberSerialization _memberSerialization = MemberSerialization.OptIn;
		internal CallConstructor _constructor = CallConstructor.IfAvailable;
		internal DictionaryFormat _dictionaryFormat;
		private JsonNameConverter _converter;
		internal Func<JsonDirection, object, object> _transform;
		
		/// <summary>General, shared default settings for type serialization:
		/// CallConstructor.IfAvailable, OptIn member serialization, no naming
		/// conversion.</summary>
		internal static JsonObjectContract Default =
			new JsonObjectContract();
	}
}
