/*
 * Splits query or path text into tokens, reading one character at a time from a TextReader and
 * keeping a one-token lookahead buffer. The peek, match and try-consume methods fill that buffer
 * on demand, while Read and ReadWithValue drain it before fetching again, so callers can test the
 * next token and then consume it. Fetch skips whitespace and recognizes punctuation, quoted
 * strings and word tokens. Outside URI mode it also classifies words as booleans, null, numbers,
 * GUIDs or dates.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using Galdezo.Common;
using Galdezo.Rest;

internal sealed class QueryTokenizer
{
    #region - Members -

    /// <summary>
    /// Boxed once so that each boolean token reuses the same object instead of boxing again.
    /// </summary>
    static readonly object _true = true;
    static readonly object _false = false;
    static readonly Regex _string_escape = new Regex("\\\\(u[0-9a-zA-Z]{4}|x[0-9a-z]{2}|[rnt'\"0-9a-zA-Z])|[\r\n\t]", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    readonly TextReader _reader;
    /// <summary>
    /// URI mode admits extra word characters and turns off keyword and literal classification.
    /// </summary>
    readonly ParseMode _flags;

    /// <summary>
    /// Holds the peeked token and its value; null means nothing is buffered and the next request
    /// must call Fetch.
    /// </summary>
    TokenState _record;

    #endregion

    #region - Construction -

    internal QueryTokenizer(string text, ParseMode flags = ParseMode.Default)
        : this(new StringReader(text), flags)
    { }

    /// <summary>
    /// Stream input is decoded as UTF-8.
    /// </summary>
    internal QueryTokenizer(Stream stream, ParseMode flags = ParseMode.Default)
        : this(new StreamReader(stream, Encoding.UTF8), flags)
    { }

    internal QueryTokenizer(TextReader reader, ParseMode flags = ParseMode.Default)
    {
        _reader = reader;
        _flags = flags;
    }

    #endregion

    #region - Public Properties -

    /// <summary>
    /// Fetches a token if none is buffered, but leaves the end token in the buffer.
    /// </summary>
    internal bool AtEnd => this.Matches(TokenKind.EndOfPath);

    #endregion

    #region - Public Members -

    internal TokenKind Peek()
    {
        if (_record == null) { _record = new TokenState(); _record.Kind = this.Fetch(out _record.Value); }
        return _record.Kind;
    }

    internal bool Matches(TokenKind token)
    {
        if (_record == null) { _record = new TokenState(); _record.Kind = this.Fetch(out _record.Value); }
        return _record.Kind == token;
    }

    internal TokenKind PeekWithValue(out object o)
    {
        if (_record == null) { _record = new TokenState(); _record.Kind = this.Fetch(out _record.Value); }
        o = _record.Value;
        return _record.Kind;
    }

    /// <summary>
    /// A buffered token is returned without its value, and when nothing is buffered the fetched
    /// value is discarded.
    /// </summary>
    internal TokenKind Read()
    {
        if (_record != null)
        {
            var r = _record;
            _record = null;

            return r.Kind;
        }

        object o = null;
        return this.Fetch(out o);
    }

    internal TokenKind ReadWithValue(out object o)
    {
        if (_record != null)
        {
            var r = _record;
            o = r.Value;

            _record = null;
            return r.Kind;
        }

        return this.Fetch(out o);
    }

    /// <summary>
    /// Consumes the token only on a match; on a mismatch the token stays buffered for the next
    /// call.
    /// </summary>
    internal bool TryConsume(TokenKind token)
    {
        if (_record == null) { _record = new TokenState(); _record.Kind = this.Fetch(out _record.Value); }
        if (_record.Kind == token) { _record = null; return true; }

        return false;
    }

    /// <summary>
    /// Throws RestTokenizerException naming the expected kind when the next token differs, and
    /// leaves that token buffered.
    /// </summary>
    internal void Expect(TokenKind token)
    {
        if (!this.TryConsume(token))
        {
            throw new RestTokenizerException($"Expected token '{token}'.");
        }
    }

    internal bool TryConsumeWithValue(TokenKind token, out object o)
    {
        if (_record == null) { _record = new TokenState(); _record.Kind = this.Fetch(out _record.Value); }
        if (_record.Kind == token) { o = _record.Value; _record = null; return true; }

        o = null;
        return false;
    }

    internal void ExpectWithValue(TokenKind token, out object o)
    {
        if (!this.TryConsumeWithValue(token, out o))
        {
            throw new RestTokenizerException($"Expected token '{token}'.");
        }
    }

    /// <summary>
    /// Fetches the next token from the tokenizer by reading until a language integrated symbol or keyword is encountered.
    /// </summary>
    TokenKind Fetch(out object o)
    {
        o = null;

        // First read until the next token is detected, ignoring whitespaces.
        var c = -1;
        // Only space, tab, CR and LF count as whitespace to skip; other whitespace characters fall
        // through to the character checks below.
        do
        {
            // If there's no next character, return EOF as the token since no tokens were read.
            c = _reader.Read();
            if (c == -1) return TokenKind.EndOfPath;
        } while (c == ' ' || c == '\t' || c == '\n' || c == '\r');

        /***
            Check for language integrated symbols that we are tracking.

            Symbols begin with characters that are not valid token characters and would otherwise be merged
            into a longer token.
        */

        if (c == '(') return TokenKind.OpenParen;
        if (c == ')') return TokenKind.CloseParen;
        if (c == '=') return TokenKind.Equal;
        if (c == ',') return TokenKind.Comma;
        if (c == '/') return TokenKind.Slash;
        if (c == ';') return TokenKind.Semicolon;
        if (c == ':') return TokenKind.Colon;
        if (c == '*') return TokenKind.Star;

        /***
            Check for double-quoted literals which we must read in a special way.

            Two double quotes back to back represent a single escaped double quote.
        */

        if (c == '"')
        {
            // For the input "a""b" the builder ends with a"b, and the closing quote is consumed
            // but not stored.
            StringBuilder builder = new StringBuilder();

            do
            {
                c = _reader.Read();
                if (c == '\"')
                {
                    // Is the next character also a '"'? If so, chunk them together in the resulting literal.
                    if (_reader.Peek() == '\"')
                    {
                        builder.Append((char)_reader.Read());
                        continue;
                    }

                    o = builder.ToString();
                    return TokenKind.String;
                }

                // An unterminated literal returns EndOfPath and drops the characters collected so
                // far.
                if (c == -1) return TokenKind.EndOfPath;
                builder.Append((char)c);
            } while (true);
        }

        /***
            Check for single-quoted literals, where two single quotes back to back represent a single escaped quote.
        */

        if (c == '\'')
        {
            // Single-quoted text yields StringLiteral while double-quoted text yields String, so
            // the parser can tell the two apart.
            StringBuilder builder = new StringBuilder();

            do
            {
                c = _reader.Read();
                if (c == '\'')
                {
                    // Is the next character also a '\''? If so, chunk them together in the resulting literal.
                    if (_reader.Peek() == '\'')
                    {
                        builder.Append((char)_reader.Read());
                        continue;
                    }

                    o = builder.ToString();
                    return TokenKind.StringLiteral;
                }

                if (c == -1) return TokenKind.EndOfPath;
                builder.Append((char)c);
            } while (true);
        }

        // A word may start with a letter, digit, '-', '.', '_' or '$', and in URI mode also with
        // '%', '@' or a backslash; any other character, such as '+', throws.
        if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                || c == '-' || c == '.' || c == '_' || c == '$'
                || ((_flags & ParseMode.URI) != 0 && (c == '%' || c == '@' || c == '\\'))))
        {
            throw new RestTokenizerException($"Unexpected character '{(char)c}' ({c}).");
        }

        StringBuilder token = new StringBuilder();
        token.Append((char)c);

        // Continuation characters match the start set, except that '$' is accepted after the first
        // character only in URI mode.
        do
        {
            // Look ahead by a character.
            c = _reader.Peek();

            // If the next character is not a valid token character, the token reading is complete.
            if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                || c == '-' || c == '.' || c == '_'
                || ((_flags & ParseMode.URI) != 0 && (c == '$' || c == '%' || c == '@' || c == '\\'))))
            {
                break;
            }

            token.Append((char)c);

            // Actually consume the peeked character since it was a valid token character.
            _reader.Read();
        } while (true);

        var value = token.ToString();
        // Outside URI mode the word is classified; in URI mode every word comes back as an
        // Identifier.
        if ((_flags & ParseMode.URI) == 0)
        {
            // Keyword matches are case-sensitive, so "True" or "NULL" stays an Identifier.
            if (value.Equals("true", StringComparison.Ordinal))
            {
                o = _true;
                return TokenKind.Boolean;
            }
            if (value.Equals("false", StringComparison.Ordinal))
            {
                o = _false;
                return TokenKind.Boolean;
            }
            if (value.Equals("null", StringComparison.Ordinal))
            {
                return TokenKind.NullValue;
            }

            // Words that start with a digit or '-' are tried as an integer, then a floating-point
            // number, then a GUID, then a date/time, and the first successful parse decides the
            // kind and value.
            if ((value[0] >= '0' && value[0] <= '9') || value[0] == '-' || value[0] == '+')
            {
                // Any whole number within long range, such as 42 or -7, takes this branch and is
                // stored as a boxed long.
                if (long.TryParse(value, out var integer))
                {
                    o = integer;
                    return TokenKind.Int32;
                }
                // Reached for fractions, exponents or integers beyond long range; for example,
                // 1.5e3 gives 1500.0 under the invariant culture.
                if (double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var number))
                {
                    o = number;
                    return TokenKind.Double;
                }
                else if (Guid.TryParse(value, out Guid guid))
                {
                    o = guid;
                    return TokenKind.Guid;
                }
                else if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime dt))
                {
                    // The parsed value is adjusted to UTC. A value whose time of day is exactly
                    // midnight is a Date. Any other value is a DateTime, unless its calendar day
                    // equals today's UTC date, in which case it is a Time.
                    var today = DateTime.UtcNow;
                    o = dt;

                    if (dt.Millisecond != 0 || dt.Second != 0 || dt.Minute != 0 || dt.Hour != 0)
                    {
                        if (dt.Year != today.Year || dt.Month != today.Month || dt.Day != today.Day) return TokenKind.DateTime;
                        return TokenKind.Time;
                    }

                    return TokenKind.Date;
                }
            }
            else
            {
                // A word that starts with a letter is tried as a GUID only when that letter is a
                // hex digit a–f, because no other letter can begin one.
                if ((value[0] >= 'a' && value[0] <= 'f') || (value[0] >= 'A' && value[0] <= 'F'))
                {
                    if (Guid.TryParse(value, out Guid guid))
                    {
                        o = guid;
                        return TokenKind.Guid;
                    }
                }
            }
        }

        // Every word left unclassified, including all URI-mode words, comes back as an Identifier
        // whose value is the raw text.
        o = value;
        return TokenKind.Identifier;
    }

    #endregion

    #region - Utility -

    /// <summary>
    /// Mutable pair used as the lookahead slot; Fetch writes Value through an out argument that
    /// points at its field.
    /// </summary>
    sealed class TokenState
    {
        internal TokenKind Kind;
        internal object Value;
    }

    #endregion
}

namespace Galdezo.Rest
{
    #region - Exceptions -

    /// <summary>
    /// Raised for unexpected characters and unmet Expect calls, and passes "tokenizer" to the
    /// GaldezoException base along with the message.
    /// </summary>
    [Serializable]
    public class RestTokenizerException : GaldezoException
    {
        public RestTokenizerException(string message)
            : base("tokenizer", message)
        { }
    }

    #endregion
}
