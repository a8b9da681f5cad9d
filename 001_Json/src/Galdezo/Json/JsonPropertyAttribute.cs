using System;

namespace Galdezo.Json
{
	/// <summary>
	/// Attribute for JSON object properties.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
	public sealed class JsonPropertyAttribute : System.Attribute
	{
		internal bool isRequired;
		internal IgnoreCondition ignoreCondition;
		internal string propertyName;
		internal bool useTransform;
		internal bool useCustom;
		internal DictionaryFormat? dictionaryFormat;


		/// <summary>
		/// Specifies the name of the member in the JSON object.
		/// </summary>
		public string Name
		{
			get => this.propertyName;
			set => this.propertyName = value;
		}


		/// <summary>
		/// Specifies whether the member must be present during deserialization.
		/// </summary>
		public bool Required
		{
			get => this.isRequired;
			set => this.isRequired = value;
		}

		/// <summary>
		/// Specifies the condition when the member should be ignored.
		/// </summary>
		public IgnoreCondition Ignore
		{
			get => this.ignoreCondition;
			set => this.ignoreCondition = value;
		}
		
		/// <summary>
		/// Specifies whether the member should be transformed when serializing or deserializing.
		/// </summary>
		public bool Transform
		{
			get => this.useTransform;
			set => this.useTransform = value;
		}

		/// <summary>
		/// Specifies whether the member should use custom serialization/deserialization.
		/// <para>For this to work, the member type must use the <see cref="IJsonSerializer"/> Interface.</para>
		/// </summary>
		public bool Custom
		{
			get => this.useCustom;
			set => this.useCustom = value;
		}

		/// <summary>
		/// Specifies how a dictionary member is written; unset, the contract's format applies.
		/// </summary>
		public DictionaryFormat DictionaryFormat
		{
			get => this.dictionaryFormat ?? DictionaryFormat.Auto;
			set => this.dictionaryFormat = value;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="JsonPropertyAttribute"/> class.
		/// </summary>
		public JsonPropertyAttribute()
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="JsonPropertyAttribute"/> class.
		/// </summary>
		/// <param name="name">Name of the member in the JSON object.</param>
		public JsonPropertyAttribute(string name)
		{
			this.propertyName = name;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="JsonPropertyAttribute"/> class.
		/// </summary>
		/// <param name="other"><see cref="JsonPropertyAttribute"/> instance</param>
		internal JsonPropertyAttribute(JsonPropertyAttribute other)
		{
			this.propertyName = other.propertyName;
			this.isRequired = other.isRequired;
			this.ignoreCondition = other.ignoreCondition;
			this.useTransform = other.useTransform;
			this.useCustom = other.useCustom;
			this.dictionaryFormat = other.dictionaryFormat;
		}
	}
}
