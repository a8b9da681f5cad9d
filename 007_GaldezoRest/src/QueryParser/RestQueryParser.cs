/*
 * Parses the system options of a query string against a root complex type. Either constructor
 * fills a case-insensitive map of raw option names to raw values. Each Parse method reads one
 * entry and returns null, or false for $count, when it is absent. Otherwise most of them tokenize
 * the value, hand it to the matching option parser and then call Expect(TokenKind.EndOfPath).
 * Nothing is cached, so each call parses again, builds new objects and can throw on bad input.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser
{
    /// <summary>
    /// Query parser is a simple query parser which handles the majority of the OData
    /// functionality that is available.
    /// </summary>
    public sealed class RestQueryParser : RestQuery
    {
        /// <summary>
        /// Root type handed to the option parsers as the context for names in $filter, $orderby,
        /// $select and $expand.
        /// </summary>
        private readonly RestComplexType type;
        /// <summary>
        /// OrdinalIgnoreCase makes "$FILTER" and "$filter" the same entry, so every lookup below
        /// matches in any case.
        /// </summary>
        private readonly Dictionary<String, String> query = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

        /// <include file='../../../cooked-api-docs/doc-comments/RestQueryParser.xml' path='RestQueryParser/getItem/Docs'/>
        public override String this[String name]
        {
            get
            {
                String value;
                if (!this.query.TryGetValue(name, out value))
                    return null;

                return value;
            }
        }

        /// <include file='../../../cooked-api-docs/doc-comments/RestQueryParser.xml' path='RestQueryParser/constructor/RestQueryParser/0/*'/>
        public RestQueryParser(RestComplexType type, NameValueCollection query)
        {
            this.type = type;

            // NameValueCollection's indexer joins repeated values with commas; keys differing only
            // by case end up as one entry holding the last value written.
            foreach (var key in query.AllKeys)
                this.query[key] = query[key];
        }

        /// <include file='../../../cooked-api-docs/doc-comments/RestQueryParser.xml' path='RestQueryParser/constructor/RestQueryParser/1/*'/>
        public RestQueryParser(RestComplexType type, String query)
        {
            this.type = type;

            // Dropping a leading '?' lets a Uri.Query value be passed directly; empty pairs, from
            // "?" alone, "a=1&&b=2" or a trailing '&', are skipped below.
            if (query.Length > 0 && query[0] == '?')
                query = query.Substring(1);

            foreach (var pair in query.Split('&'))
            {
                if (pair.Length == 0)
                    continue;

                // Only the first '=' splits, so "$filter=a eq 'x=y'" keeps "a eq 'x=y'" whole;
                // unescaping comes after splitting, so an encoded %26 or %3D does not split, and
                // '+' stays '+'.
                var elements = pair.Split(new Char[] { '=' }, 2);
                // Add throws ArgumentException on a repeated key, even one differing only by case
                // as in "$top=1&$TOP=2"; a pair without '=' is stored with a null value, which the
                // indexer cannot tell from an absent key.
                if (elements.Length == 2)
                    this.query.Add(Uri.UnescapeDataString(elements[0]), Uri.UnescapeDataString(elements[1]));
                else
                    this.query.Add(Uri.UnescapeDataString(elements[0]), null);
            }
        }

        /// <include file='../../../cooked-api-docs/doc-comments/RestQueryParser.xml' path='RestQueryParser/ParseOrderBy/Docs'/>
        public override RestOrderByOption ParseOrderBy()
        {
            if (!this.query.ContainsKey("$orderby"))
                return null;

            // An absent or blank $orderby yields null without creating a tokenizer.
            if (String.IsNullOrWhiteSpace(this.query["$orderby"]))
                return null;

            var tokenizer = new QueryTokenizer(this.query["$orderby"], ParseMode.Default);
            var option = RestOrderByOption.ParseOrderBy(this.type, tokenizer, RestPathOption.None);

            // Called after parsing so the value must end where the option parser stopped, and
            // "Name asc extra" is not taken as just "Name asc".
            tokenizer.Expect(TokenKind.EndOfPath);
            return option;
        }

        /// <include file='../../../cooked-api-docs/doc-comments/RestQueryParser.xml' path='RestQueryParser/ParseFilter/Docs'/>
        public override RestFilterOption ParseFilter()
        {
            if (!this.query.ContainsKey("$filter"))
                return null;

            if (String.IsNullOrWhiteSpace(this.query["$filter"]))
                return null;

            var tokenizer = new QueryTokenizer(this.query["$filter"], ParseMode.Default);
            var option = RestFilterOption.ParseComplexFilter(this.type, tokenizer, RestPathOption.None);

            tokenizer.Expect(TokenKind.EndOfPath);
            return option;
        }

        /// <include file='../../../cooked-api-docs/doc-comments/RestQueryParser.xml' path='RestQueryParser/ParseSearch/Docs'/>
        public override RestSearchOption ParseSearch()
        {
            if (!this.query.ContainsKey("$search"))
                return null;

            if (String.IsNullOrWhiteSpace(this.query["$search"]))
                return null;

            // The raw text goes to RestSearchOption.Parse, which reads every character itself, so
            // no tokenizer or end check is used.
            return RestSearchOption.Parse(this.query["$search"]);
        }

        /// <include file='../../../cooked-api-docs/doc-comments/RestQueryParser.xml' path='RestQueryParser/ParseSelectAndExpand/Docs'/>
        public override RestSelectAndExpandOption ParseSelectAndExpand()
        {
            // An absent $select or $expand is passed as a null tokenizer; unlike the other
            // options, a blank value is not screened out and no end check is made here.
            return RestSelectAndExpandOption.Parse(
                this.type,
                this.query.ContainsKey("$select") ? new QueryTokenizer(this.query["$select"], ParseMode.Default) : null,
                this.query.ContainsKey("$expand") ? new QueryTokenizer(this.query["$expand"], ParseMode.Default) : null,
                RestPathOption.None);
        }

        /// <include file='../../../cooked-api-docs/doc-comments/RestQueryParser.xml' path='RestQueryParser/ParseCount/Docs'/>
        public override Boolean ParseCount()
        {
            // An absent $count means false; a present value is not screened for blanks and goes
            // straight to ReadCount.
            if (!this.query.ContainsKey("$count"))
                return false;

            var tokenizer = new QueryTokenizer(this.query["$count"], ParseMode.Default);
            var value = RestQueryParser.ReadCount(this.type, tokenizer);

            tokenizer.Expect(TokenKind.EndOfPath);
            return value;
        }

        /// <include file='../../../cooked-api-docs/doc-comments/RestQueryParser.xml' path='RestQueryParser/ParseTop/Docs'/>
        public override Int32? ParseTop()
        {
            // An absent $top yields null, kept distinct from an explicit "$top=0".
            if (!this.query.ContainsKey("$top"))
                return null;

            var tokenizer = new QueryTokenizer(this.query["$top"], ParseMode.Default);
            var value = RestQueryParser.ReadTop(this.type, tokenizer);

            tokenizer.Expect(TokenKind.EndOfPath);
            return value;
        }

        /// <include file='../../../cooked-api-docs/doc-comments/RestQueryParser.xml' path='RestQueryParser/ParseSkip/Docs'/>
        public override Int32? ParseSkip()
        {
            if (!this.query.ContainsKey("$skip"))
                return null;

            var tokenizer = new QueryTokenizer(this.query["$skip"], ParseMode.Default);
            var value = RestQueryParser.ReadSkip(this.type, tokenizer);

            tokenizer.Expect(TokenKind.EndOfPath);
            return value;
        }

        /// <include file='../../../cooked-api-docs/doc-comments/RestQueryParser.xml' path='RestQueryParser/ParseSkipToken/Docs'/>
        public override String ParseSkipToken()
        {
            if (!this.query.ContainsKey("$skiptoken"))
                return null;

            if (String.IsNullOrWhiteSpace(this.query["$skiptoken"]))
                return null;

            var tokenizer = new QueryTokenizer(this.query["$skiptoken"], ParseMode.Default);
            var value = RestQueryParser.ReadSkipToken(this.type, tokenizer);

            tokenizer.Expect(TokenKind.EndOfPath);
            return value;
        }

        internal static Boolean ReadCount(RestType type, QueryTokenizer tokenizer)
        {
            Object value;

            // A value the tokenizer does not read as Boolean throws rather than counting as false.
            if (!tokenizer.TryConsumeWithValue(TokenKind.Boolean, out value))
                throw new RestTokenizerException("Expected boolean but found none.");

            return (Boolean)value;
        }

        internal static Int32 ReadTop(RestType type, QueryTokenizer tokenizer)
        {
            Object value;

            if (!tokenizer.TryConsumeWithValue(TokenKind.Int32, out value))
                throw new RestTokenizerException("Expected an integer value but found none.");

            // The token's value is turned to text and parsed again, so "$top=10" returns 10; no
            // range check is made here. ReadSkip reads the same way.
            return Int32.Parse(value.ToString());
        }

        internal static Int32 ReadSkip(RestType type, QueryTokenizer tokenizer)
        {
            Object value;

            if (!tokenizer.TryConsumeWithValue(TokenKind.Int32, out value))
                throw new RestTokenizerException("Expected an integer value but found none.");

            return Int32.Parse(value.ToString());
        }

        internal static String ReadSkipToken(RestType type, QueryTokenizer tokenizer)
        {
            Object value;
            // Peeking first leaves a token of another kind unconsumed, so the caller's end check
            // sees it.
            TokenKind token = tokenizer.PeekWithValue(out value);

            switch (token)
            {
                case TokenKind.String:
                case TokenKind.Int32:
                case TokenKind.StringLiteral:
                    // The result is not checked because the peek already matched this kind;
                    // "$skiptoken=42" arrives as an Int32 token and returns "42".
                    tokenizer.TryConsume(token);
                    break;

                default:
                    // Drops the peeked value so other token kinds produce null.
                    value = null;
                    break;
            }

            if (value == null)
                return null;

            return value.ToString();
        }
    }
}
