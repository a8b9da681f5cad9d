using System;

namespace Galdezo.Json
{
	/// <summary>
	/// Which members of a type are serialized.
	/// </summary>
	public enum MemberSerialization
	{
		/// <summary>Public fields and properties, unless ignored.</summary>
		OptOut = 0,
		/// <summary>Only members marked with <see cref="JsonPropertyAttribute"/>.</summary>
		OptIn = 1
	}

	/// <summary>
	/// When a member is left out of the JSON text.
	/// </summary>
	public enum IgnoreCondition
	{
		/// <summary>The member is always read and written.</summary>
		Default = 0,
		/// <summary>The member is never read or written.</summary>
		Always,
		/// <summary>Not written when its value is null.</summary>
		WhenNull,
		/// <summary>Not written when its value is the default of its type (null, 0, false, ...).</summary>
		IfDefaultValue,
		/// <summary>Not written when null, default, an empty string or an empty collection.</summary>
		WhenEmpty,
		/// <summary>Read only: never written.</summary>
		WhenWriting,
		/// <summary>Written only: never read.</summary>
		WhenReading
	}

	/// <summary>
	/// Direction of a serialization operation, handed to transform and filter functions.
	/// </summary>
	public enum JsonDirection
	{
		/// <summary>Object to JSON.</summary>
		Serialize = 0,
		/// <summary>JSON to object.</summary>
		Deserialize = 1
	}

	/// <summary>
	/// How dictionaries are written.
	/// </summary>
	public enum DictionaryFormat
	{
		/// <summary>As an object when the keys can be names (strings, numbers, enums, guids), else as an array of pairs.</summary>
		Auto = 0,
		/// <summary>As an object whose member names are the keys.</summary>
		Object,
		/// <summary>As an array of { "key": ..., "value": ... } pairs.</summary>
		Array
	}

	/// <summary>
	/// How objects are constructed when read.
	/// </summary>
	public enum CallConstructor
	{
		/// <summary>The parameterless constructor must be called; a type without one can't be read.</summary>
		Always = 0,
		/// <summary>The parameterless constructor is called when there is one, else the object is created uninitialized.</summary>
		IfAvailable,
		/// <summary>Objects are created uninitialized, no constructor is called.</summary>
		Never
	}

	/// <summary>
	/// How enum values are written.
	/// </summary>
	public enum EnumFormat
	{
		/// <summary>As the underlying number.</summary>
		Numeric = 0,
		/// <summary>As the name(s) of the value.</summary>
		String
	}

	/// <summary>
	/// How <see cref="DateTime"/> and <see cref="DateTimeOffset"/> values are written.
	/// </summary>
	public enum DateTimeFormat
	{
		/// <summary>ISO 8601 text, round-trip form, keeping the kind of the value.</summary>
		Iso8601 = 0,
		/// <summary>ISO 8601 text of the value converted to UTC.</summary>
		ISO8601_UTC,
		/// <summary>The number of ticks.</summary>
		Ticks,
		/// <summary>Seconds since 1970-01-01 UTC.</summary>
		UnixEpoch,
		/// <summary>Milliseconds since 1970-01-01 UTC.</summary>
		UnixTimeMilliseconds
	}

	/// <summary>
	/// Which runtime types are recorded (as "$type") when a value's type differs from the declared one.
	/// </summary>
	public enum DerivedTypes
	{
		/// <summary>Only types named by <see cref="JsonDerivedTypeAttribute"/>, or any type below a <see cref="JsonDerivedAnyAttribute"/> type.</summary>
		Strict = 0,
		/// <summary>The exact runtime type of every value whose type differs from the declared one.</summary>
		ExactMatch
	}

	/// <summary>
	/// Literal JSON text the writers emit.
	/// </summary>
	public static class JsonKeyword
	{
		public const string Null = "null";
		public const string True = "true";
		public const string False = "false";
		/// <summary>Closes a member name and starts its value.</summary>
		public const string KeyValueSeperator = "\":";
		/// <summary>Member that records the runtime type of an object.</summary>
		public const string Type = "$type";
	}

	/// <summary>
	/// A type that writes and reads its own JSON value.
	/// </summary>
	public interface IJsonSerializer
	{
		/// <summary>Returns the JSON value (dictionaries, lists, strings, numbers, booleans or null) to write for this instance.</summary>
		object ToJson(JsonObjectContract contract);

		/// <summary>Fills this instance from a parsed JSON value.</summary>
		void FromJson(object json, JsonObjectContract contract);
	}
}
