/*
 * Parses JSON text from a string, stream or reader into plain .NET values. Objects become
 * Dictionary<string, object?>, arrays become List<object>, numbers become double, long or ulong,
 * and true, false and null become boxed bools or null. NextToken is a lexer that reads one
 * character at a time and records the token kind in _nextType and any text in _nextValue.
 * ParseValue is a recursive-descent parser: it interprets the token already held in those fields
 * and pulls more tokens as it walks into arrays and objects. Each synchronous method has an
 * asynchronous twin with the same logic, and all of them share the same mutable fields, so one
 * instance serves one parse at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Galdezo.Common;
using Galdezo.Json;

/// <summary>
/// Provides JSON parsing utilities.
/// </summary>
internal sealed class JsonReader
{
	/// <summary>
	/// Underlying stream reader to use.
	/// </summary>
	private readonly TextReader _reader;

	/// <summary>
	/// Type of the current token.
	/// </summary>
	private TokenType _nextType;

	/// <summary>
	/// Value of the current token. Only set if _nextType has been set to TokenType.String,
	/// TokenType.Integer or TokenType.Real.
	/// </summary>
	private string? _nextValue;

	/// <summary>
	/// Character that has been read ahead but not yet consumed, if any.
	/// </summary>
	private int? _nextChar;

	/// <summary>
	/// Marker object for the true JSON value.
	/// </summary>
	private static readonly object TrueValue = true;

	/// <summary>
	/// Marker object for the false JSON value.
	/// </summary>
	private static readonly object FalseValue = false;

	/// <summary>
	/// Initializes a new instance of the <see cref="JsonReader"/> class.
	/// </summary>
	/// <param name="json">String containing the JSON text to parse.</param>
	internal JsonReader(string? json) => this._reader = new StringReader(json);

	/// <summary>
	/// Initializes a new instance of the <see cref="JsonReader"/> class.
	/// </summary>
	/// <param name="stream">Stream containing the JSON text to parse.</param>
	internal JsonReader(Stream stream) => this._reader = new StreamReader(stream, Encoding.UTF8);

	/// <summary>
	/// Initializes a new instance of the <see cref="JsonReader"/> class.
	/// </summary>
	/// <param name="reader">
	/// Stream reader containing the JSON text to parse. The reader may be partly advanced and ready at the first
	/// JSON token.
	/// </param>
	internal JsonReader(StreamReader reader) => this._reader = reader;

	/// <summary>
	/// Parses the JSON text.
	/// </summary>
	/// <returns>Returns the parsed object.</returns>
	private object? ParseValue()
	{
		// Runs on every nesting level, so input nested thousands of levels deep raises
		// JsonParserException instead of exhausting the thread's stack.
		JsonReader.EnsureStack();

		// Precondition: _nextType already holds the first token of the value. On return, the
		// value's last token (a scalar or the closing bracket) has been consumed, so the caller's
		// next NextToken call reads whatever follows it.
		switch (this._nextType)
		{
			case TokenType.Real:
				// Uses JsonSerializer.NumberFormat as the format provider rather than the thread's
				// culture. Text with an exponent, such as 1e3, is also Real and yields 1000.
				return double.Parse(this._nextValue!, JsonSerializer.NumberFormat);
			case TokenType.Integer:
				// The sign decides the type: "-42" becomes a long and "42" a ulong. A leading '+'
				// was already dropped by the lexer, so it never reaches ulong.Parse. Values
				// outside the chosen type's range make Parse throw OverflowException.
				return this._nextValue![0] == '-' ? (object)long.Parse(this._nextValue!) : ulong.Parse(this._nextValue!);
			case TokenType.String:
				return this._nextValue;
			case TokenType.True:
				// Returns one shared boxed instance instead of boxing a new bool for each literal.
				return JsonReader.TrueValue;
			case TokenType.ArrayStart:
				List<object> objectList = new();
				while (true)
				{
					// Reads the token after '[' or after a comma. A ']' at this point ends the
					// array, which also covers the empty array "[]".
					if (this.NextToken() == TokenType.ArrayEnd)
					{
						return objectList;
					}

					// A JSON null is stored as a null element even though the list is typed
					// List<object>.
					objectList.Add(this.ParseValue()!);

					// After each element only ']' or ',' may follow; any other token throws below.
					if (this.NextToken() == TokenType.ArrayEnd)
					{
						break;
					}

					if (this._nextType != TokenType.Comma)
					{
						throw new JsonParserException("Constant expected in array.");
					}
				}

				return objectList;
			case TokenType.ObjectStart:
				// Keys compare ordinally, so "a" and "A" are separate keys.
				Dictionary<string, object?> objectDictionary = new(4, StringComparer.Ordinal);
				if (this.NextToken() == TokenType.ObjectEnd)
				{
					return objectDictionary;
				}

				while (true)
				{
					if (this._nextType != TokenType.String)
					{
						throw new JsonParserException("Property name constant expected in object.");
					}

					string key = this._nextValue!;

					if (this.NextToken() != TokenType.Colon)
					{
						throw new JsonParserException("Property name should be followed by colon in object.");
					}

					// Advances to the value's first token so that ParseValue finds it in
					// _nextType, as it requires.
					this.NextToken();

					// Indexer assignment lets a repeated key keep its last value, so {"a":1,"a":2}
					// yields a = 2 without an error.
					objectDictionary[key] = this.ParseValue();

					if (this.NextToken() == TokenType.ObjectEnd)
					{
						return objectDictionary;
					}

					if (this._nextType != TokenType.Comma)
					{
						throw new JsonParserException("Property value should be followed by comma or end of object.");
					}

					// Moves past the comma to the next property name, which the loop head then
					// requires to be a string.
					this.NextToken();
				}

			case TokenType.False:
				return JsonReader.FalseValue;
			case TokenType.Null:
				return null;
			default:
				// Reached for None, ObjectEnd, ArrayEnd, Colon and Comma, which are the tokens
				// that cannot begin a value.
				throw new JsonParserException($"Unexpected token in parser: {this._nextType}");
		}
	}

	/// <summary>
	/// Parses the JSON text.
	/// </summary>
	/// <returns>Returns the parsed object.</returns>
	internal object? Read()
	{
		// Primes _nextType with the first token, as ParseValue expects. Only one value is parsed.
		// Text after it stays unread, except the character that ended a trailing number, which
		// remains in _nextChar.
		this.NextToken();
		return this.ParseValue();
	}

	/// <summary>
	/// Rejects the JSON text if it is nested deeper than the current thread's stack allows.
	/// </summary>
	private static void EnsureStack()
	{
		try
		{
			// Throws InsufficientExecutionStackException when too little stack remains for further
			// recursion. The catch below turns it into the parser's own exception type.
			RuntimeHelpers.EnsureSufficientExecutionStack();
		}
		catch (InsufficientExecutionStackException)
		{
			throw new JsonParserException("JSON text is nested too deeply.");
		}
	}

	/// <summary>
	/// Parses the JSON text.
	/// </summary>
	/// <returns>
	/// Task that will return the parsed object when the operation completes.
	/// </returns>
	internal async Task<object?> ReadAsync()
	{
		// Mirrors Read. ConfigureAwait(false) keeps continuations off any captured synchronization
		// context.
		await this.NextTokenAsync().ConfigureAwait(false);
		return await this.ParseValueAsync().ConfigureAwait(false);
	}

	/// <summary>
	/// Parses the JSON text asynchronously.
	/// </summary>
	/// <returns>
	/// Task that will return the parsed object when the operation completes.
	/// </returns>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "<Pending>")]
	private async Task<object?> ParseValueAsync()
	{
		// Same precondition and postcondition as ParseValue, and the same depth check on each
		// nesting level.
		JsonReader.EnsureStack();

		switch (this._nextType)
		{
			case TokenType.Real:
				return double.Parse(this._nextValue!, JsonSerializer.NumberFormat);
			case TokenType.Integer:
				return this._nextValue![0] == '-' ? (object)long.Parse(this._nextValue) : ulong.Parse(this._nextValue);
			case TokenType.String:
				return this._nextValue;
			case TokenType.True:
				return JsonReader.TrueValue;
			case TokenType.ArrayStart:
				List<object> objectList = new();
				while (true)
				{
					// Follows the synchronous array loop token for token.
					if (await this.NextTokenAsync().ConfigureAwait(false) == TokenType.ArrayEnd)
					{
						return objectList;
					}

					objectList.Add((await this.ParseValueAsync().ConfigureAwait(false))!);

					if (await this.NextTokenAsync().ConfigureAwait(false) == TokenType.ArrayEnd)
					{
						break;
					}

					if (this._nextType != TokenType.Comma)
					{
						throw new JsonParserException("Constant expected in array.");
					}
				}

				return objectList;
			case TokenType.ObjectStart:
				Dictionary<string, object?> objectDictionary = new(4, StringComparer.Ordinal);
				if (await this.NextTokenAsync().ConfigureAwait(false) == TokenType.ObjectEnd)
				{
					return objectDictionary;
				}

				while (true)
				{
					if (this._nextType != TokenType.String)
					{
						throw new JsonParserException("Property name constant expected in object.");
					}

					string key = this._nextValue!;

					if (await this.NextTokenAsync().ConfigureAwait(false) != TokenType.Colon)
					{
						throw new JsonParserException("Property name should be followed by colon in object.");
					}

					await this.NextTokenAsync().ConfigureAwait(false);

					// As in ParseValue, a repeated key overwrites the earlier value.
					objectDictionary[key] = await this.ParseValueAsync().ConfigureAwait(false);

					if (await this.NextTokenAsync().ConfigureAwait(false) == TokenType.ObjectEnd)
					{
						// Breaks instead of returning directly; the same dictionary is returned
						// after the loop.
						break;
					}

					if (this._nextType != TokenType.Comma)
					{
						throw new JsonParserException("Property value should be followed by comma or end of object.");
					}

					await this.NextTokenAsync().ConfigureAwait(false);
				}

				return objectDictionary;
			case TokenType.False:
				return JsonReader.FalseValue;
			case TokenType.Null:
				return null;
			default:
				throw new JsonParserException($"Unexpected token in parser: {this._nextType}");
		}
	}

	/// <summary>
	/// Returns the next token.
	/// </summary>
	/// <returns>Returns the next token.</returns>
	private TokenType NextToken()
	{
		// Cleared first so that a punctuation or literal token never carries the previous token's
		// text.
		this._nextValue = null;

		// read the next character, unless next called
		int c;
		// A number has no closing delimiter, so the lexer reads one character past it and keeps it
		// in _nextChar, to be used here first. For "12]", the ']' read while ending the number
		// becomes the next token.
		if (this._nextChar.HasValue)
		{
			c = this._nextChar.Value;
			this._nextChar = null;
		}
		else
		{
			c = this._reader.Read();
		}

		// ignore white space
		while (true)
		{
			// End of input where a token is required raises JsonEmptyStreamException. This covers
			// empty input, input that is only whitespace, and text cut off inside a container such
			// as "[1,".
			if (c == -1)
			{
				throw new JsonEmptyStreamException();
			}

			// Only space, tab, CR and LF count as whitespace; every other character goes to the
			// token switch.
			if (c != ' ' && c != '\t' && c != '\r' && c != '\n')
			{
				break;
			}

			c = this._reader.Read();
		}

		switch (c)
		{
			case '{':
				return this._nextType = TokenType.ObjectStart;
			case '}':
				return this._nextType = TokenType.ObjectEnd;
			case '[':
				return this._nextType = TokenType.ArrayStart;
			case ']':
				return this._nextType = TokenType.ArrayEnd;
			case ',':
				return this._nextType = TokenType.Comma;
			case ':':
				return this._nextType = TokenType.Colon;
			case '"':
				StringBuilder stringBuilder = new(3);
				while (true)
				{
					// Reads raw characters up to the closing quote, which is not appended.
					c = this._reader.Read();
					if (c == '"')
					{
						this._nextValue = stringBuilder.ToString();
						return this._nextType = TokenType.String;
					}

					if (c == '\\')
					{
						c = this._reader.Read();

						switch (c)
						{
							case 'u':
								char[] chars = new char[4];
								this._reader.ReadBlock(chars, 0, chars.Length);
								stringBuilder.Append((char)Convert.ToUInt16(new string(chars), 16));
								break;
							case 'r':
								stringBuilder.Append('\r');
								break;
							case 'n':
								stringBuilder.Append('\n');
								break;
							case 't':
								stringBuilder.Append('\t');
								break;
							case 'b':
								stringBuilder.Append('\b');
								break;
							case 'f':
								stringBuilder.Append('\f');
								break;
							case '\\':
							case '/':
							case '"':
							case '\'':
								stringBuilder.Append((char)c);
								break;
							default:
								// Any other escaped character is dropped along with its backslash,
								// and reading goes on with the next character.
								continue;
						}
					}
					else
					{
						if (c == -1)
						{
							throw new JsonEndOfStreamException();
						}

						// An unescaped control character below space, such as a raw newline, ends
						// the loop and triggers the throw after it.
						if (c < ' ')
						{
							break;
						}

						stringBuilder.Append((char)c);
					}
				}

				throw new JsonParserException($"Unexpected character constant in string: {c}");
			case 't':
				// Literals are matched character by character without pushback. A mismatch such as
				// "trap" falls through to the final throw, which reports the literal's first
				// character.
				if (this._reader.Read() == 'r' && this._reader.Read() == 'u' && this._reader.Read() == 'e')
				{
					return this._nextType = TokenType.True;
				}

				break;
			case 'f':
				if (this._reader.Read() == 'a' && this._reader.Read() == 'l' && this._reader.Read() == 's' && this._reader.Read() == 'e')
				{
					return this._nextType = TokenType.False;
				}

				break;
			case 'n':
				if (this._reader.Read() == 'u' && this._reader.Read() == 'l' && this._reader.Read() == 'l')
				{
					return this._nextType = TokenType.Null;
				}

				break;
			case '0':
			case '1':
			case '2':
			case '3':
			case '4':
			case '5':
			case '6':
			case '7':
			case '8':
			case '9':
			case '-':
			case '+':
			case '.':
				StringBuilder numberBuilder = new(3);
				// A number may start with '.', so ".5" is accepted and is Real from its first
				// character.
				bool hasDot = c == '.';
				bool hasExp = false;

				// Skipping '+' lets "+7" reach ulong.Parse as "7".
				if (c != '+')/* + must be discarded */
				{
					numberBuilder.Append((char)c);
				}

				while (true)
				{
					c = this._reader.Read();

					// Collects digits, at most one '.' and at most one exponent marker. The first
					// character that fits none of these ends the number and becomes lookahead.
					if (c >= '0' && c <= '9')
					{
						numberBuilder.Append((char)c);
					}
					else if (c == '.' && !hasDot)
					{
						hasDot = true;
						numberBuilder.Append((char)c);
					}
					else if ((c == 'e' || c == 'E') && !hasExp)
					{
						hasExp = true;
						numberBuilder.Append((char)c);
						// The character after 'e' or 'E' must be a sign or a digit, so "1e]"
						// throws here, while "1e+5" is collected whole and becomes Real.
						c = this._reader.Read();

						if (c == '-' || c == '+' || (c >= '0' && c <= '9'))
						{
							numberBuilder.Append((char)c);
						}
						else
						{
							throw new JsonParserException("Error parsing constant in parser.");
						}
					}
					else
					{
						break;
					}
				}

				// c holds the terminating character here. An empty builder comes from a lone '+',
				// and a '-' or a second '.' as terminator rejects text such as "1-2" or "1.2.3".
				if (numberBuilder.Length == 0 || c == '-' || c == '.')
				{
					throw new JsonParserException("Error parsing constant in parser.");
				}

				// Buffered for the next NextToken call. It may be -1 at end of input, which that
				// call reports as JsonEmptyStreamException.
				this._nextChar = c;
				this._nextValue = numberBuilder.ToString();
				// For example, "-3" gives Integer, while "2.0" and "2E1" give Real.
				return this._nextType = hasDot || hasExp ? TokenType.Real : TokenType.Integer;
		}

		// The interpolated int prints the character code, so an unexpected 'x' is reported as 120.
		throw new JsonParserException($"Unexpected character constant in string: {c}");
	}

	/// <summary>
	/// Returns the next token asynchronously.
	/// </summary>
	/// <returns>
	/// Task that returns the next JSON token when the operation completes.
	/// </returns>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "<Pending>")]
	private async Task<TokenType> NextTokenAsync()
	{
		// Asynchronous twin of NextToken with the same whitespace, escape and number rules. It
		// shares _nextChar with the synchronous lexer, so lookahead left by either one is used by
		// the other.
		this._nextValue = null;

		// read the next character, unless next called
		int c;
		if (this._nextChar.HasValue)
		{
			c = this._nextChar.Value;
			this._nextChar = null;
		}
		else
		{
			c = await this._reader.ReadAsync().ConfigureAwait(false);
		}

		// ignore white space
		while (true)
		{
			if (c == -1)
			{
				throw new JsonEmptyStreamException();
			}

			if (c != ' ' && c != '\t' && c != '\r' && c != '\n')
			{
				break;
			}

			c = await this._reader.ReadAsync().ConfigureAwait(false);
		}

		switch (c)
		{
			case '{':
				return this._nextType = TokenType.ObjectStart;
			case '}':
				return this._nextType = TokenType.ObjectEnd;
			case '[':
				return this._nextType = TokenType.ArrayStart;
			case ']':
				return this._nextType = TokenType.ArrayEnd;
			case ',':
				return this._nextType = TokenType.Comma;
			case ':':
				return this._nextType = TokenType.Colon;
			case '"':
				StringBuilder stringBuilder = new(3);
				while (true)
				{
					c = await this._reader.ReadAsync().ConfigureAwait(false);
					if (c == '"')
					{
						this._nextValue = stringBuilder.ToString();
						return this._nextType = TokenType.String;
					}

					if (c == '\\')
					{
						c = await this._reader.ReadAsync().ConfigureAwait(false);

						switch (c)
						{
							case 'u':
								char[] chars = new char[4];
								await this._reader.ReadBlockAsync(chars, 0, chars.Length).ConfigureAwait(false);
								stringBuilder.Append((char)Convert.ToUInt16(new string(chars), 16));
								break;
							case 'r':
								stringBuilder.Append('\r');
								break;
							case 'n':
								stringBuilder.Append('\n');
								break;
							case 't':
								stringBuilder.Append('\t');
								break;
							case 'b':
								stringBuilder.Append('\b');
								break;
							case 'f':
								stringBuilder.Append('\f');
								break;
							case '\\':
							case '/':
							case '"':
							case '\'':
								stringBuilder.Append((char)c);
								break;
							default:
								continue;
						}
					}
					else
					{
						if (c == -1)
						{
							throw new JsonEndOfStreamException();
						}

						if (c < ' ')
						{
							break;
						}

						stringBuilder.Append((char)c);
					}
				}

				throw new JsonParserException($"Unexpected character constant in string: {c}");
			case 't':
				if (await this._reader.ReadAsync().ConfigureAwait(false) == 'r' && await this._reader.ReadAsync().ConfigureAwait(false) == 'u' && await this._reader.ReadAsync().ConfigureAwait(false) == 'e')
				{
					return this._nextType = TokenType.True;
				}

				break;
			case 'f':
				if (await this._reader.ReadAsync().ConfigureAwait(false) == 'a' && await this._reader.ReadAsync().ConfigureAwait(false) == 'l' && await this._reader.ReadAsync().ConfigureAwait(false) == 's' && await this._reader.ReadAsync().ConfigureAwait(false) == 'e')
				{
					return this._nextType = TokenType.False;
				}

				break;
			case 'n':
				if (await this._reader.ReadAsync().ConfigureAwait(false) == 'u' && await this._reader.ReadAsync().ConfigureAwait(false) == 'l' && await this._reader.ReadAsync().ConfigureAwait(false) == 'l')
				{
					return this._nextType = TokenType.Null;
				}

				break;
			case '0':
			case '1':
			case '2':
			case '3':
			case '4':
			case '5':
			case '6':
			case '7':
			case '8':
			case '9':
			case '-':
			case '+':
			case '.':
				StringBuilder numberBuilder = new(3);
				bool hasDot = c == '.';
				bool hasExp = false;

				if (c != '+')/* + must be discarded */
				{
					numberBuilder.Append((char)c);
				}

				while (true)
				{
					c = await this._reader.ReadAsync().ConfigureAwait(false);

					if (c >= '0' && c <= '9')
					{
						numberBuilder.Append((char)c);
					}
					else if (c == '.' && !hasDot)
					{
						hasDot = true;
						numberBuilder.Append((char)c);
					}
					else if ((c == 'e' || c == 'E') && !hasExp)
					{
						hasExp = true;
						numberBuilder.Append((char)c);
						c = await this._reader.ReadAsync().ConfigureAwait(false);

						if (c == '-' || c == '+' || (c >= '0' && c <= '9'))
						{
							numberBuilder.Append((char)c);
						}
						else
						{
							throw new JsonParserException("Error parsing constant in parser.");
						}
					}
					else
					{
						break;
					}
				}

				if (numberBuilder.Length == 0 || c == '-' || c == '.')
				{
					throw new JsonParserException("Error parsing constant in parser.");
				}

				// Keeps the terminating character as lookahead, as in NextToken.
				this._nextChar = c;
				this._nextValue = numberBuilder.ToString();
				return this._nextType = hasDot || hasExp ? TokenType.Real : TokenType.Integer;
		}

		throw new JsonParserException($"Unexpected character constant in string: {c}");
	}

	/// <summary>
	/// Allowed JSON tokens.
	/// </summary>
	private enum TokenType
	{
		/// <summary>
		/// None is the default value of _nextType before any token has been read; ParseValue throws
		/// on it. Only the lexers assign the other values.
		/// </summary>
		None = 0,
		ObjectStart = 1,
		ObjectEnd = 2,
		ArrayStart = 3,
		ArrayEnd = 4,
		Colon = 5,
		Comma = 6,
		String = 7,
		Integer = 8,
		Real = 9,
		True = 10,
		False = 11,
		Null = 12
	}
}
