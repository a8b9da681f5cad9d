using System;
namespace Galdezo.Json
{
	/// <summary>
	/// Specifies contract details for JSON objects.
	/// </summary>
	public sealed class JsonObjectContract
	{
		private JsonNameConverter nameConverter;
		internal DictionaryFormat dictionaryFormat;
		internal EnumFormat enumFormat;
		internal DateTimeFormat dateTimeFormat;
		internal bool indented;
		internal bool usePrivateConstructor;
		internal TransformFunc transformFunc;
		internal FilterFunc filterFunc;
		internal readonly JsonPropertyAttribute propertyAttribute;
		private string key;

		/// <summary>
		/// Gets or sets the <see cref="MemberSerialization"/>.
		/// </summary>
		public MemberSerialization MemberSerialization
		{
			get => this.memberSerialization;
			set {
				this.memberSerialization = value;
				this.propertyAttribute.Ignore = (this.memberSerialization == MemberSerialization.OptIn) ? IgnoreCondition.Always : IgnoreCondition.Default;
				this.Key = this.CreateKey();
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="JsonNameConverter"/>.
		/// </summary>
		public JsonNameConverter NameConversion
		{
			get => this.nameConverter;
			set {
				this.nameConverter = value;
				this.Key = this.CreateKey();
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="CallConstructor"/>.
		/// </summary>
		public CallConstructor CallConstructor
		{
			get => this.callConstructor;
			set {
				this.callConstructor = value;
				this.Key = this.CreateKey();
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="DateTimeFormat"/>.
		/// </summary>
		public DateTimeFormat DateTimeFormat
		{
			get => this.dateTimeFormat;
			set
			{
				this.dateTimeFormat = value;
				this.Key = CreateKey();
			}
		}

		/// <summary>
		/// Gets or sets a value specifying if a private constructor may be used.
		/// </summary>
		public bool PrivateConstructor
		{
			get => this.usePrivateConstructor;
			set {
				this.usePrivateConstructor = value;
				this.Key = this.CreateKey();
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="DictionaryFormat"/>.
		/// </summary>
		public DictionaryFormat DictionaryFormat
		{
			get=> dictionaryFormat;
			set
			{
				dictionaryFormat = value;
				Key = CreateKey();
			}
		}
		
		/// <summary>
		/// Gets or sets the <see cref="EnumFormat"/>.
		/// </summary>
		public EnumFormat EnumFormat
		{
			get => this.enumFormat;
			set {
				this.enumFormat = value;
				this.Key = this.CreateKey();
			}
		}

		/// <summary>
		/// Gets or sets custom function(s) to use for performing transformations.
		/// </summary>
		public TransformFunc Transform
		{
			get => this.transformFunc;
			set {
				this.transformFunc = value;
				this.Key = this.CreateKey();
			}
		}

		/// <summary>
		/// Gets or sets custom function(s) to use for performing filtering.
		/// </summary>
		public FilterFunc Filter
		{
			get=> this.filterFunc;
			set {
				this.filterFunc = value;
				this.Key = this.CreateKey();
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="Json.DerivedTypes"/> setting.
		/// </summary>
		public DerivedTypes DerivedTypes
		{
			get=> this.derivedTypes;
			set  {
				this.derivedTypes = value;
				this.Key = this.CreateKey();
			}
		}
		
		/// <summary>
		/// Gets or sets a value indicating if written JSON data will have new-line indenting.
		/// </summary>
		public bool WriteIndented
		{
			get=>this.indented;
			set {
				this.indented = value;
			}
		}


		/// <summary>
		/// Gets or sets the new line characters used when indenting.
		/// </summary>
		public string WriteNewLine
		{
			get => this.newLine;
			set {
				this.newLine = value;
			}
		}

		/// <summary>
		/// Gets or sets the characters used for a level of output indenting.
		/// </summary>
		public string WriteIndent
		{
			get => this.indent;
			set {
				this.indent = value;
			}
		}

		/// <summary>
		/// Gets the string representing this instance.
		/// </summary>
		public string Key
		{
			get => this.key;
			private set => this.key = value;
		}


		MemberSerialization memberSerialization = MemberSerialization.OptIn;


		/// <summary>
		/// JSON object construction type
		/// </summary>
		internal CallConstructor callConstructor = CallConstructor.IfAvailable;

		/// <summary>
		/// Characters used for new lines; (CRLF = WINDOWS, LF = UNIX/APPLE)
		/// </summary>
		internal string newLine = Environment.NewLine;

		/// <summary>
		/// Characters written for each level once starting a new line.
		/// </summary>
		internal string indent = "	";


		internal DerivedTypes derivedTypes = DerivedTypes.Strict;

		internal static readonly JsonObjectContract Default = new JsonObjectContract();

		/// <summary>
		/// Initializes a new instance of the <see cref="JsonObjectContract"/> class.
		/// </summary>
		public JsonObjectContract()
		{
			this.propertyAttribute = new JsonPropertyAttribute() { Ignore = (this.memberSerialization == MemberSerialization.OptIn) ? IgnoreCondition.Always : IgnoreCondition.Default, Required = false, Name = null };
			this.Key = this.CreateKey();
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="JsonObjectContract"/> class.
		/// </summary>
		public JsonObjectContract(JsonObjectContract obj)
		{
			this.memberSerialization = MemberSerialization.OptIn;
			this.callConstructor = CallConstructor.IfAvailable;
			this.newLine = System.Environment.NewLine;
			this.indent = "	";
			this.derivedTypes = DerivedTypes.Strict;

			this.memberSerialization = obj.memberSerialization;
			this.nameConverter = obj.nameConverter;
			this.dateTimeFormat = obj.dateTimeFormat;
			this.dictionaryFormat = obj.dictionaryFormat;
			this.enumFormat = obj.enumFormat;
			this.callConstructor = obj.callConstructor;
			this.usePrivateConstructor = obj.usePrivateConstructor;
			this.transformFunc = obj.transformFunc;
			this.filterFunc = obj.filterFunc;
			this.propertyAttribute = new JsonPropertyAttribute(obj.propertyAttribute);
			this.derivedTypes = obj.derivedTypes;
			this.Key = obj.Key;
		}

		private string CreateKey() => this.transformFunc?.GetType().FullName + "#" + this.filterFunc?.GetType().FullName + "#" + ((int)this.memberSerialization).ToString() + "#" + this.nameConverter?.GetType().FullName + "#" + ((int)this.dictionaryFormat).ToString() + "#" + ((int)this.enumFormat).ToString() + "#" + ((int)this.callConstructor).ToString() + "#" + ((int)this.dateTimeFormat).ToString() + "#" + ((int)this.derivedTypes).ToString() + "#" + ((this.usePrivateConstructor) ? "C" : "c");

		/// <summary>
		/// Converts input string using JSON name conversion when available.
		/// </summary>
		/// <param name="input">string to convert</param>
		/// <returns>converted string</returns>
		public string Name(string input)
		{
			if(this.nameConverter == null || input == null)
			{
				return input;
			}
			return this.nameConverter.Convert(input);
		}
		
		/// <summary>
		/// Function signature used for performing filtering operations on object serialization.
		/// <para>Return true to keep member, false to remove.</para>
		/// </summary>
		/// <param name="dir"><see cref="JsonDirection"/></param>
		/// <param name="type">
		/// <para><see cref="Type"/> that contains member.</para>
		/// <para>When serializing root element, this may be null.</para>
		/// </param>
		/// <param name="name">
		/// <para>Member name</para>
		/// <para>
		///		Format: MEMBER TYPE NAME OR `ELEMENT`
		///		SAMPLE: (object) ObjectArray.Parent.Member
		/// </para>
		/// </param>
		/// <returns>final value</returns>
		public delegate bool FilterFunc(JsonDirection dir, Type type, string name);
		
		/// <summary>
		/// Function signature used for performing transform operations on object serialization.
		/// </summary>
		/// <param name="dir"><see cref="JsonDirection"/></param>
		/// <param name="type">
		/// <para><see cref="Type"/> that contains member.</para>
		/// <para>When serializing root element, this may be null.</para>
		/// </param>
		/// <param name="name">
		/// <para>Member name</para>
		/// <para>
		///		Format: MEMBER TYPE NAME OR `ELEMENT`
		///		SAMPLE: (object) ObjectArray.Parent.Member
		/// </para>
		/// </param>
		/// <param name="value">value to transform</param>
		/// <returns>final value</returns>
		public delegate object TransformFunc(JsonDirection dir, Type type, ref string name, object value);
		
	}
}
