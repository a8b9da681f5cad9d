using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace Galdezo.Json
{
	/// <summary>
	/// Converts objects to and from JSON text, following the <see cref="JsonObjectContract"/> and the
	/// <see cref="JsonObjectAttribute"/> / <see cref="JsonPropertyAttribute"/> attributes of their types.
	/// </summary>
	public static class JsonSerializer
	{
		internal static readonly NumberFormatInfo NumberFormat = NumberFormatInfo.InvariantInfo;
		internal static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
		private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		#region Reading

		/// <summary>Parses JSON text into dictionaries, lists, strings, numbers, booleans and nulls. Null or empty text gives null.</summary>
		public static object FromString(string json) => string.IsNullOrEmpty(json) ? null : new JsonReader(json).Read();

		public static T FromString<T>(string json, JsonObjectContract contract = null) => (T)FromString(typeof(T), json, contract);

		public static object FromString(Type type, string json, JsonObjectContract contract = null) => FromJSON(type, FromString(json), contract);

		public static object FromStream(Stream stream) => new JsonReader(stream).Read();

		public static object FromStream(StreamReader reader) => new JsonReader(reader).Read();

		public static T FromStream<T>(this Stream stream, JsonObjectContract contract = null) => (T)FromStream(typeof(T), stream, contract);

		public static object FromStream(Type type, Stream stream, JsonObjectContract contract = null) => FromJSON(type, FromStream(stream), contract);

		public static Task<object> FromStreamAsync(Stream stream) => new JsonReader(stream).ReadAsync();

		public static Task<object> FromStreamAsync(StreamReader reader) => new JsonReader(reader).ReadAsync();

		public static async Task<T> FromStreamAsync<T>(Stream stream, JsonObjectContract contract = null) => (T)FromJSON(typeof(T), await FromStreamAsync(stream).ConfigureAwait(false), contract);

		public static IAsyncResult BeginFromStream(StreamReader reader, AsyncCallback callback, object state) => TaskAsyncResult.BeginRun(() => FromStream(reader), callback, state);

		public static object EndFromStream(IAsyncResult asyncResult) => TaskAsyncResult.EndRun(asyncResult);

		public static T FromBytes<T>(byte[] data, JsonObjectContract contract = null) => FromStream<T>(new MemoryStream(data, false), contract);

		/// <summary>Converts parsed JSON (or any object, through its JSON form) to an instance of <typeparamref name="T"/>.</summary>
		public static T FromJSON<T>(this object json, JsonObjectContract contract = null) => (T)FromJSON(typeof(T), json, contract);

		public static object FromJSON(Type type, object json, JsonObjectContract contract = null) => Read(contract ?? JsonObjectContract.Default, type, json, null);

		#endregion

		#region Writing

		public static string ToString<T>(T value, JsonObjectContract contract = null) => ToString(RootType(typeof(T), value), value, contract);

		public static string ToString(Type type, object value, JsonObjectContract contract)
		{
			var writer = new StringWriter(CultureInfo.InvariantCulture);
			WriteValue(contract, writer, type, value, false, 0);
			return writer.ToString();
		}

		public static void ToStream<T>(T value, Stream stream, JsonObjectContract contract = null)
		{
			using (var writer = new StreamWriter(stream, Utf8NoBom, 4096, true))
			{
				WriteValue(contract, writer, RootType(typeof(T), value), value, false, 0);
			}
		}

		public static void ToStream(this object value, TextWriter writer, JsonObjectContract contract = null)
		{
			WriteValue(contract, writer, value?.GetType() ?? typeof(object), value, false, 0);
			writer.Flush();
		}

		public static Task ToStreamAsync(object value, Stream stream, JsonObjectContract contract = null)
		{
			var bytes = ToBytes(value, contract);
			return stream.WriteAsync(bytes, 0, bytes.Length);
		}

		public static async Task ToStreamAsync(object value, TextWriter writer, JsonObjectContract contract = null)
		{
			await writer.WriteAsync(ToString(value, contract)).ConfigureAwait(false);
			await writer.FlushAsync().ConfigureAwait(false);
		}

		public static byte[] ToBytes<T>(T value, JsonObjectContract contract = null) => Utf8NoBom.GetBytes(ToString(value, contract));

		/// <summary>Gives the JSON form of an object: dictionaries, lists, strings, numbers, booleans and nulls.</summary>
		public static object ToObject(object value, JsonObjectContract contract = null) => value == null ? null : FromString(ToString(value.GetType(), value, contract));

		public static object ToObject(Type type, object value, JsonObjectContract contract) => FromString(ToString(type, value, contract));

		/// <summary>Builds the contracts of a type (and, when recursive, of its members' types) ahead of use.</summary>
		public static void Optimize(Type type, bool recursive = false, JsonObjectContract contract = null)
		{
			Optimize(type, recursive, contract, new HashSet<Type>());
		}

		private static void Optimize(Type type, bool recursive, JsonObjectContract contract, HashSet<Type> seen)
		{
			type = ElementType(type) ?? type;
			if (IsScalar(type) || !seen.Add(type))
			{
				return;
			}

			var typeContract = TypeContractCache.GetOrCreate(type, contract);
			if (recursive)
			{
				foreach (var member in typeContract.GetMembers())
				{
					Optimize(member.MemberType, true, contract, seen);
				}
			}
		}

		private static Type RootType(Type declared, object value) => declared == typeof(object) && value != null ? value.GetType() : declared;

		#endregion

		#region Writer

		/// <summary>
		/// Writes a value as JSON.
		/// </summary>
		/// <param name="contract">Contract to follow (null for the default one).</param>
		/// <param name="writer">Writer receiving the text.</param>
		/// <param name="type">Declared type of the value; a runtime type that differs may be recorded (see <see cref="DerivedTypes"/>).</param>
		/// <param name="value">The value.</param>
		/// <param name="quoted">Writes numbers and booleans as JSON strings (used for object member names).</param>
		/// <param name="depth">Nesting depth, for indenting.</param>
		public static void WriteValue(JsonObjectContract contract, TextWriter writer, Type type, object value, bool quoted, int depth)
		{
			Write(contract ?? JsonObjectContract.Default, writer, type, value, quoted, depth, null);
		}

		internal static async Task WriteValueAsyncBuffered(StringBuilder buffer, JsonObjectContract contract, TextWriter writer, Type type, object value, bool quoted, int depth)
		{
			buffer.Clear();
			using (var bufferWriter = new StringWriter(buffer, CultureInfo.InvariantCulture))
			{
				WriteValue(contract, bufferWriter, type, value, quoted, depth);
			}

			await writer.WriteAsync(buffer.ToString()).ConfigureAwait(false);
			buffer.Clear();
		}

		/// <summary>Writes the characters of a string escaped for a JSON string (without the quotes).</summary>
		public static void EscapeString(TextWriter writer, string value)
		{
			if (value == null)
			{
				return;
			}

			int start = 0;
			for (int i = 0; i < value.Length; i++)
			{
				char c = value[i];
				string escape;
				switch (c)
				{
					case '"': escape = "\\\""; break;
					case '\\': escape = "\\\\"; break;
					case '\n': escape = "\\n"; break;
					case '\r': escape = "\\r"; break;
					case '\t': escape = "\\t"; break;
					case '\b': escape = "\\b"; break;
					case '\f': escape = "\\f"; break;
					default:
						if (c >= ' ' && c != '\u2028' && c != '\u2029')
						{
							continue;
						}

						escape = "\\u" + ((int)c).ToString("x4", NumberFormat);
						break;
				}

				if (i > start)
				{
					writer.Write(value.AsSpan(start, i - start));
				}

				writer.Write(escape);
				start = i + 1;
			}

			if (start < value.Length)
			{
				writer.Write(value.AsSpan(start));
			}
		}

		public static Task EscapeStringAsync(TextWriter writer, string value)
		{
			var buffer = new StringWriter(CultureInfo.InvariantCulture);
			EscapeString(buffer, value);
			return writer.WriteAsync(buffer.ToString());
		}

		private static void WriteString(TextWriter writer, string value)
		{
			writer.Write('"');
			EscapeString(writer, value);
			writer.Write('"');
		}

		private static void WriteLiteral(TextWriter writer, string text, bool quoted)
		{
			if (quoted)
			{
				writer.Write('"');
				writer.Write(text);
				writer.Write('"');
			}
			else
			{
				writer.Write(text);
			}
		}

		private static void Write(JsonObjectContract contract, TextWriter writer, Type type, object value, bool quoted, int depth, DictionaryFormat? dictionaryFormat)
		{
			switch (value)
			{
				case null:
					writer.Write(JsonKeyword.Null);
					return;
				case string text:
					WriteString(writer, text);
					return;
				case bool flag:
					WriteLiteral(writer, flag ? JsonKeyword.True : JsonKeyword.False, quoted);
					return;
				case char character:
					WriteString(writer, character.ToString());
					return;
				case Enum enumValue:
					if (contract.enumFormat == EnumFormat.String)
					{
						WriteString(writer, enumValue.ToString());
					}
					else
					{
						WriteLiteral(writer, ((IFormattable)Convert.ChangeType(enumValue, Enum.GetUnderlyingType(enumValue.GetType()), NumberFormat)).ToString(null, NumberFormat), quoted);
					}
					return;
				case double real:
					WriteLiteral(writer, double.IsFinite(real) ? RealText(real.ToString("R", NumberFormat)) : JsonKeyword.Null, quoted && double.IsFinite(real));
					return;
				case float single:
					WriteLiteral(writer, float.IsFinite(single) ? RealText(single.ToString("R", NumberFormat)) : JsonKeyword.Null, quoted && float.IsFinite(single));
					return;
				case DateTime dateTime:
					WriteDateTime(contract, writer, dateTime, quoted);
					return;
				case DateTimeOffset dateTimeOffset:
					WriteDateTimeOffset(contract, writer, dateTimeOffset, quoted);
					return;
				case Guid guid:
					WriteString(writer, guid.ToString("D"));
					return;
				case TimeSpan timeSpan:
					WriteString(writer, timeSpan.ToString("c", NumberFormat));
					return;
				case Uri uri:
					WriteString(writer, uri.OriginalString);
					return;
				case byte[] bytes:
					WriteString(writer, Convert.ToBase64String(bytes));
					return;
				case IJsonSerializer custom:
					Write(contract, writer, typeof(object), custom.ToJson(contract), quoted, depth, null);
					return;
			}

			Type runtime = value.GetType();
			if (runtime.IsPrimitive || runtime == typeof(decimal))
			{
				WriteLiteral(writer, ((IFormattable)value).ToString(null, NumberFormat), quoted);
				return;
			}

			if (IsParsable(runtime))
			{
				WriteString(writer, value.ToString());
				return;
			}

			if (value is IDictionary || DictionaryTypes(runtime) != null)
			{
				WriteDictionary(contract, writer, runtime, value, depth, dictionaryFormat ?? contract.dictionaryFormat);
				return;
			}

			if (value is IEnumerable items)
			{
				Type elementType = ElementType(runtime) ?? typeof(object);
				int index = 0;
				writer.Write('[');
				foreach (var item in items)
				{
					WriteSeparator(contract, writer, index++, depth);
					Write(contract, writer, elementType, item, false, depth + 1, null);
				}

				WriteClose(contract, writer, index, depth, ']');
				return;
			}

			WriteObject(contract, writer, type, runtime, value, depth);
		}

		private static void WriteObject(JsonObjectContract contract, TextWriter writer, Type declared, Type runtime, object value, int depth)
		{
			var typeContract = TypeContractCache.GetOrCreate(runtime, contract);
			int count = 0;
			writer.Write('{');

			string discriminator = GetDiscriminator(contract, declared, runtime);
			if (discriminator != null)
			{
				WriteKey(contract, writer, JsonKeyword.Type, count++, depth);
				WriteString(writer, discriminator);
			}

			foreach (var member in typeContract.GetDirectionalMembers(JsonDirection.Serialize))
			{
				var condition = member.Condition;
				if (condition == IgnoreCondition.Always || condition == IgnoreCondition.WhenWriting)
				{
					continue;
				}

				object memberValue = member.GetValue(value);
				if ((condition == IgnoreCondition.WhenNull && memberValue == null) ||
					(condition == IgnoreCondition.IfDefaultValue && member.IsDefaultValue(memberValue)) ||
					(condition == IgnoreCondition.WhenEmpty && IsEmpty(member, memberValue)))
				{
					continue;
				}

				string name = member.Name;
				if (contract.filterFunc != null && !contract.filterFunc(JsonDirection.Serialize, runtime, name))
				{
					continue;
				}

				Type memberType = member.MemberType;
				if (member.Transform && contract.transformFunc != null && memberValue != null)
				{
					memberValue = contract.transformFunc(JsonDirection.Serialize, runtime, ref name, memberValue);
					memberType = memberValue?.GetType() ?? typeof(object);
				}

				WriteKey(contract, writer, name, count++, depth);
				Write(contract, writer, memberType, memberValue, false, depth + 1, member.DictionaryFormat);
			}

			if (typeContract.ExtensionData != null && typeContract.ExtensionData.CanRead && typeContract.ExtensionData.GetValue(value) is IDictionary<string, object> extension)
			{
				foreach (var pair in extension)
				{
					WriteKey(contract, writer, pair.Key, count++, depth);
					Write(contract, writer, typeof(object), pair.Value, false, depth + 1, null);
				}
			}

			WriteClose(contract, writer, count, depth, '}');
		}

		private static void WriteDictionary(JsonObjectContract contract, TextWriter writer, Type runtime, object value, int depth, DictionaryFormat format)
		{
			Type[] types = DictionaryTypes(runtime) ?? new[] { typeof(object), typeof(object) };
			if (format == DictionaryFormat.Auto)
			{
				format = types[0] == typeof(object) || IsScalar(types[0]) ? DictionaryFormat.Object : DictionaryFormat.Array;
			}

			int count = 0;
			writer.Write(format == DictionaryFormat.Object ? '{' : '[');
			foreach (var pair in Pairs(value))
			{
				WriteSeparator(contract, writer, count++, depth);
				if (format == DictionaryFormat.Object)
				{
					Write(contract, writer, types[0], pair.Key is string || pair.Key is Guid || pair.Key is Enum || pair.Key is IFormattable ? pair.Key : pair.Key?.ToString(), true, depth + 1, null);
					writer.Write(':');
					Write(contract, writer, types[1], pair.Value, false, depth + 1, null);
				}
				else
				{
					writer.Write('{');
					WriteKey(contract, writer, "key", 0, depth + 1);
					Write(contract, writer, types[0], pair.Key, false, depth + 2, null);
					WriteKey(contract, writer, "value", 1, depth + 1);
					Write(contract, writer, types[1], pair.Value, false, depth + 2, null);
					WriteClose(contract, writer, 2, depth + 1, '}');
				}
			}

			WriteClose(contract, writer, count, depth, format == DictionaryFormat.Object ? '}' : ']');
		}

		private static void WriteKey(JsonObjectContract contract, TextWriter writer, string name, int index, int depth)
		{
			WriteSeparator(contract, writer, index, depth);
			writer.Write('"');
			EscapeString(writer, name);
			writer.Write(JsonKeyword.KeyValueSeperator);
		}

		private static void WriteSeparator(JsonObjectContract contract, TextWriter writer, int index, int depth)
		{
			if (index > 0)
			{
				writer.Write(',');
			}

			if (contract.indented)
			{
				writer.Write(contract.newLine);
				for (int i = 0; i <= depth; i++)
				{
					writer.Write(contract.indent);
				}
			}
		}

		private static void WriteClose(JsonObjectContract contract, TextWriter writer, int count, int depth, char close)
		{
			if (contract.indented && count > 0)
			{
				writer.Write(contract.newLine);
				for (int i = 0; i < depth; i++)
				{
					writer.Write(contract.indent);
				}
			}

			writer.Write(close);
		}

		private static DateTime ToUniversal(DateTime value) => value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);

		/// <summary>An exponent is written after a decimal point: "1E+20" is written "1.0E+20".</summary>
		private static string RealText(string text)
		{
			int exponent = text.IndexOf('E');
			return exponent > 0 && text.IndexOf('.') < 0 ? text.Insert(exponent, ".0") : text;
		}

		private static void WriteDateTime(JsonObjectContract contract, TextWriter writer, DateTime value, bool quoted)
		{
			switch (contract.dateTimeFormat)
			{
				case DateTimeFormat.Ticks:
					WriteLiteral(writer, value.Ticks.ToString(NumberFormat), quoted);
					break;
				case DateTimeFormat.UnixEpoch:
					WriteLiteral(writer, ((long)(ToUniversal(value) - UnixEpoch).TotalSeconds).ToString(NumberFormat), quoted);
					break;
				case DateTimeFormat.UnixTimeMilliseconds:
					WriteLiteral(writer, ((long)(ToUniversal(value) - UnixEpoch).TotalMilliseconds).ToString(NumberFormat), quoted);
					break;
				case DateTimeFormat.ISO8601_UTC:
					WriteString(writer, ToUniversal(value).ToString("o", NumberFormat));
					break;
				default:
					WriteString(writer, value.ToString("o", NumberFormat));
					break;
			}
		}

		private static void WriteDateTimeOffset(JsonObjectContract contract, TextWriter writer, DateTimeOffset value, bool quoted)
		{
			switch (contract.dateTimeFormat)
			{
				case DateTimeFormat.Ticks:
					WriteLiteral(writer, value.UtcTicks.ToString(NumberFormat), quoted);
					break;
				case DateTimeFormat.UnixEpoch:
					WriteLiteral(writer, value.ToUnixTimeSeconds().ToString(NumberFormat), quoted);
					break;
				case DateTimeFormat.UnixTimeMilliseconds:
					WriteLiteral(writer, value.ToUnixTimeMilliseconds().ToString(NumberFormat), quoted);
					break;
				case DateTimeFormat.ISO8601_UTC:
					WriteString(writer, value.UtcDateTime.ToString("o", NumberFormat));
					break;
				default:
					WriteString(writer, value.ToString("o", NumberFormat));
					break;
			}
		}

		private static string GetDiscriminator(JsonObjectContract contract, Type declared, Type runtime)
		{
			declared = declared == null ? null : Nullable.GetUnderlyingType(declared) ?? declared;
			if (declared == null || declared == runtime)
			{
				return null;
			}

			var declaredContract = TypeContractCache.GetOrCreate(declared, contract);
			string name = declaredContract.GetNameByType(runtime);
			if (name != null)
			{
				return name;
			}

			return declaredContract.hasDerivedAny || contract.derivedTypes == DerivedTypes.ExactMatch ? DerivedTypeEntry.FormatFullTypeName(runtime) : null;
		}

		private static bool IsEmpty(MemberBase member, object value)
		{
			if (value == null || member.IsDefaultValue(value))
			{
				return true;
			}

			switch (value)
			{
				case string text:
					return text.Length == 0;
				case ICollection collection:
					return collection.Count == 0;
				case IEnumerable items:
					var enumerator = items.GetEnumerator();
					return !enumerator.MoveNext();
				default:
					return false;
			}
		}

		#endregion

		#region Reader

		private static object Read(JsonObjectContract contract, Type type, object json, object existing)
		{
			if (json == null)
			{
				return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
			}

			Type target = Nullable.GetUnderlyingType(type) ?? type;

			if (target == typeof(object))
			{
				return json is IDictionary dom && ResolveDerived(contract, target, dom) != null ? ReadObject(contract, target, dom) : json;
			}

			if (typeof(IJsonSerializer).IsAssignableFrom(target))
			{
				var custom = (IJsonSerializer)TypeContractCache.GetOrCreate(target, contract).CreateInstance();
				custom.FromJson(json, contract);
				return custom;
			}

			if (target == typeof(string))
			{
				return json is bool flag ? (flag ? JsonKeyword.True : JsonKeyword.False) : Convert.ToString(json, NumberFormat);
			}

			if (target.IsEnum)
			{
				return json is string name ? Enum.Parse(target, name, true) : Enum.ToObject(target, Convert.ChangeType(json, Enum.GetUnderlyingType(target), NumberFormat));
			}

			if (target == typeof(char))
			{
				string text = json.ToString();
				return text.Length > 0 ? text[0] : '\0';
			}

			if (target.IsPrimitive || target == typeof(decimal))
			{
				return Convert.ChangeType(json, target, NumberFormat);
			}

			if (target == typeof(DateTime) || target == typeof(DateTimeOffset))
			{
				return ReadDateTime(contract, target, json);
			}

			if (target == typeof(Guid))
			{
				return json is Guid ? json : Guid.Parse(json.ToString());
			}

			if (target == typeof(TimeSpan))
			{
				return json is string span ? TimeSpan.Parse(span, NumberFormat) : TimeSpan.FromTicks(Convert.ToInt64(json, NumberFormat));
			}

			if (target == typeof(Uri))
			{
				return json as Uri ?? new Uri(json.ToString(), UriKind.RelativeOrAbsolute);
			}

			if (target == typeof(byte[]) && json is string base64)
			{
				return Convert.FromBase64String(base64);
			}

			if (json is string textValue && !typeof(IEnumerable).IsAssignableFrom(target))
			{
				return Parse(target, textValue);
			}

			if (IsScalar(json.GetType()) && target.IsInstanceOfType(json))
			{
				return json;
			}

			if (!(json is IDictionary) && !(json is IList) && !IsScalar(json.GetType()))
			{
				// An object that is not parsed JSON: go through its JSON form.
				json = ToObject(json, contract);
			}

			Type[] dictionaryTypes = DictionaryTypes(target);
			if (dictionaryTypes != null || typeof(IDictionary).IsAssignableFrom(target))
			{
				return ReadDictionary(contract, target, dictionaryTypes ?? new[] { typeof(object), typeof(object) }, json, existing);
			}

			if (target.IsArray)
			{
				Type elementType = target.GetElementType();
				var items = AsList(json);
				var array = Array.CreateInstance(elementType, items.Count);
				for (int i = 0; i < items.Count; i++)
				{
					array.SetValue(Read(contract, elementType, items[i], null), i);
				}

				return array;
			}

			if (typeof(IEnumerable).IsAssignableFrom(target))
			{
				return ReadCollection(contract, target, json);
			}

			if (json is IDictionary fields)
			{
				return ReadObject(contract, target, fields);
			}

			throw new JsonException("Can't read a " + json.GetType().Name + " as " + target.FullName + ".");
		}

		private static object ReadObject(JsonObjectContract contract, Type declared, IDictionary json)
		{
			Type actual = ResolveDerived(contract, declared, json) ?? declared;
			var typeContract = TypeContractCache.GetOrCreate(actual, contract);
			object instance = typeContract.CreateInstance();
			HashSet<string> names = typeContract.ExtensionData != null ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) { JsonKeyword.Type } : null;

			foreach (var member in typeContract.GetDirectionalMembers(JsonDirection.Deserialize))
			{
				var condition = member.Condition;
				if (condition == IgnoreCondition.Always || condition == IgnoreCondition.WhenReading)
				{
					continue;
				}

				string name = member.Name;
				names?.Add(name);
				if (contract.filterFunc != null && !contract.filterFunc(JsonDirection.Deserialize, actual, name))
				{
					continue;
				}

				if (!TryGetMember(json, name, out object raw))
				{
					if (member.Required)
					{
						throw new JsonException("Required member '" + name + "' of " + actual.FullName + " is missing.");
					}

					continue;
				}

				if (member.Transform && contract.transformFunc != null && raw != null)
				{
					raw = contract.transformFunc(JsonDirection.Deserialize, actual, ref name, raw);
				}

				object existing = member.CanRead && (DictionaryTypes(member.MemberType) != null || typeof(IDictionary).IsAssignableFrom(member.MemberType)) ? member.GetValue(instance) : null;
				member.SetValue(instance, Read(contract, member.MemberType, raw, existing));
			}

			if (names != null)
			{
				var extension = (typeContract.ExtensionData.CanRead ? typeContract.ExtensionData.GetValue(instance) : null) as IDictionary<string, object>;
				if (extension == null && typeContract.ExtensionData.CanWrite)
				{
					extension = new Dictionary<string, object>();
					typeContract.ExtensionData.SetValue(instance, extension);
				}

				foreach (DictionaryEntry entry in json)
				{
					string key = entry.Key.ToString();
					if (extension != null && !names.Contains(key))
					{
						extension[key] = entry.Value;
					}
				}
			}

			return instance;
		}

		private static Type ResolveDerived(JsonObjectContract contract, Type declared, IDictionary json)
		{
			if (!json.Contains(JsonKeyword.Type) || !(json[JsonKeyword.Type] is string name))
			{
				return null;
			}

			var declaredContract = TypeContractCache.GetOrCreate(declared, contract);
			Type derived = declaredContract.GetTypeByName(name);
			if (derived == null && (declaredContract.hasDerivedAny || contract.derivedTypes == DerivedTypes.ExactMatch))
			{
				derived = Type.GetType(name, false);
			}

			return derived != null && declared.IsAssignableFrom(derived) ? derived : null;
		}

		private static bool TryGetMember(IDictionary json, string name, out object value)
		{
			if (json.Contains(name))
			{
				value = json[name];
				return true;
			}

			foreach (DictionaryEntry entry in json)
			{
				if (string.Equals(entry.Key as string, name, StringComparison.OrdinalIgnoreCase))
				{
					value = entry.Value;
					return true;
				}
			}

			value = null;
			return false;
		}

		private static object ReadDictionary(JsonObjectContract contract, Type target, Type[] types, object json, object existing)
		{
			IDictionary dictionary = existing as IDictionary;
			if (dictionary != null && !dictionary.IsReadOnly && !dictionary.IsFixedSize)
			{
				dictionary.Clear();
			}
			else
			{
				Type concrete = target.IsInterface ? typeof(Dictionary<,>).MakeGenericType(types) : target;
				dictionary = (IDictionary)Activator.CreateInstance(concrete, true);
			}

			if (json is IDictionary members)
			{
				foreach (DictionaryEntry entry in members)
				{
					dictionary[Read(contract, types[0], entry.Key, null)] = Read(contract, types[1], entry.Value, null);
				}
			}
			else
			{
				foreach (var item in AsList(json))
				{
					if (item is IDictionary pair && TryGetMember(pair, "key", out object key))
					{
						TryGetMember(pair, "value", out object value);
						dictionary[Read(contract, types[0], key, null)] = Read(contract, types[1], value, null);
					}
				}
			}

			return dictionary;
		}

		private static object ReadCollection(JsonObjectContract contract, Type target, object json)
		{
			Type elementType = ElementType(target) ?? typeof(object);
			Type concrete = target;
			if (target.IsInterface)
			{
				concrete = target.IsGenericType && target.GetGenericTypeDefinition() == typeof(ISet<>) ? typeof(HashSet<>).MakeGenericType(elementType) : typeof(List<>).MakeGenericType(elementType);
			}

			object collection = Activator.CreateInstance(concrete, true);
			var list = collection as IList;
			MethodInfo add = list == null ? concrete.GetMethod("Add", new[] { elementType }) : null;
			if (list == null && add == null)
			{
				throw new JsonException("Can't fill a " + concrete.FullName + ".");
			}

			foreach (var item in AsList(json))
			{
				object element = Read(contract, elementType, item, null);
				if (list != null)
				{
					list.Add(element);
				}
				else
				{
					add.Invoke(collection, new[] { element });
				}
			}

			return collection;
		}

		private static object ReadDateTime(JsonObjectContract contract, Type target, object json)
		{
			if (json is DateTime || json is DateTimeOffset)
			{
				return target == typeof(DateTime) ? (json is DateTimeOffset offset ? offset.UtcDateTime : json) : (json is DateTime date ? new DateTimeOffset(date) : json);
			}

			if (json is string text)
			{
				return target == typeof(DateTime) ? (object)DateTime.Parse(text, NumberFormat, DateTimeStyles.RoundtripKind) : DateTimeOffset.Parse(text, NumberFormat, DateTimeStyles.AssumeUniversal);
			}

			DateTime value;
			switch (contract.dateTimeFormat)
			{
				case DateTimeFormat.Ticks:
					value = new DateTime(Convert.ToInt64(json, NumberFormat), DateTimeKind.Utc);
					break;
				case DateTimeFormat.UnixEpoch:
					value = UnixEpoch.AddSeconds(Convert.ToDouble(json, NumberFormat));
					break;
				default:
					value = UnixEpoch.AddMilliseconds(Convert.ToDouble(json, NumberFormat));
					break;
			}

			return target == typeof(DateTime) ? (object)value : new DateTimeOffset(value);
		}

		private static object Parse(Type target, string text)
		{
			var parse = target.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
			if (parse != null && target.IsAssignableFrom(parse.ReturnType))
			{
				return parse.Invoke(null, new object[] { text });
			}

			var converter = TypeDescriptor.GetConverter(target);
			if (converter.CanConvertFrom(typeof(string)))
			{
				return converter.ConvertFromInvariantString(text);
			}

			throw new JsonException("Can't read a string as " + target.FullName + ".");
		}

		private static IList AsList(object json)
		{
			if (json is IList list)
			{
				return list;
			}

			throw new JsonException("JSON array expected, found " + json.GetType().Name + ".");
		}

		#endregion

		#region Types

		private static bool IsScalar(Type type) => type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(Guid) || type == typeof(TimeSpan) || type == typeof(Uri) || IsParsable(type);

		/// <summary>Types written as their text and read back through their static Parse(string).</summary>
		private static bool IsParsable(Type type) => type == typeof(Version) || type == typeof(System.Net.IPAddress);

		/// <summary>Key and value types of a generic dictionary type, or null.</summary>
		private static Type[] DictionaryTypes(Type type)
		{
			foreach (var candidate in SelfAndInterfaces(type))
			{
				if (candidate.IsGenericType)
				{
					var definition = candidate.GetGenericTypeDefinition();
					if (definition == typeof(IDictionary<,>) || definition == typeof(IReadOnlyDictionary<,>))
					{
						return candidate.GetGenericArguments();
					}
				}
			}

			return null;
		}

		/// <summary>Element type of a generic collection type or array, or null.</summary>
		private static Type ElementType(Type type)
		{
			if (type.IsArray)
			{
				return type.GetElementType();
			}

			if (type == typeof(string))
			{
				return null;
			}

			foreach (var candidate in SelfAndInterfaces(type))
			{
				if (candidate.IsGenericType && candidate.GetGenericTypeDefinition() == typeof(IEnumerable<>))
				{
					return candidate.GetGenericArguments()[0];
				}
			}

			return null;
		}

		private static IEnumerable<Type> SelfAndInterfaces(Type type)
		{
			if (type.IsInterface)
			{
				yield return type;
			}

			foreach (var candidate in type.GetInterfaces())
			{
				yield return candidate;
			}
		}

		private static IEnumerable<KeyValuePair<object, object>> Pairs(object value)
		{
			if (value is IDictionary dictionary)
			{
				foreach (DictionaryEntry entry in dictionary)
				{
					yield return new KeyValuePair<object, object>(entry.Key, entry.Value);
				}

				yield break;
			}

			PropertyInfo key = null, item = null;
			foreach (var pair in (IEnumerable)value)
			{
				if (key == null)
				{
					key = pair.GetType().GetProperty("Key");
					item = pair.GetType().GetProperty("Value");
				}

				yield return new KeyValuePair<object, object>(key.GetValue(pair), item.GetValue(pair));
			}
		}

		#endregion
	}
}
