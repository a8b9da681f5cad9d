/*
 * Parses select and expand text into one option whose Selected list holds the selected paths
 * followed by the expand paths. An expand item may carry parenthesized, semicolon-separated nested
 * options. These call the RestQueryParser readers and the filter, order-by and search parsers, and
 * recurse into ParseExpand for nested expands. Wildcard starts true and changes only when select
 * text is parsed.
 */
using System.Collections.Generic;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser
{
    public sealed class RestSelectAndExpandOption
    {
        public bool Wildcard => this.wildcard;

        public IEnumerable<RestSelectedPath> Selected => this._selected;

        /// <summary>
        /// Holds RestSelectedPath and RestExpandPath items alike. Parse adds select items before
        /// expand items.
        /// </summary>
        private readonly List<RestSelectedPath> _selected = new List<RestSelectedPath>();

        /// <summary>
        /// Stays true until a select clause is parsed, so an option with no select, including every
        /// new nested expand option, reports a wildcard.
        /// </summary>
        private bool wildcard = true;

        private RestSelectAndExpandOption()
        {
        }

        /// <summary>
        /// This is an iterator, so nothing is read until the sequence is enumerated. Callers must
        /// enumerate it before reading further tokens.
        /// </summary>
        private static IEnumerable<RestSelectedPath> ParseSelect(RestComplexType contextType, QueryTokenizer tokenizer, RestPathOption option)
        {
            do
                yield return new RestSelectedPath(RestPath.ParseFromTokenizer(contextType, tokenizer, option | RestPathOption.SelectOrExpand));
            while (tokenizer.TryConsume(TokenKind.Comma));
        }

        /// <summary>
        /// A leading star sets wildcard and yields no paths. Anything after the star, such as a
        /// comma, stays in the tokenizer.
        /// </summary>
        private static IEnumerable<RestSelectedPath> ParseSelect(RestComplexType contextType, QueryTokenizer tokenizer, RestPathOption option, out bool wildcard)
        {
            wildcard = tokenizer.TryConsume(TokenKind.Star);
            return wildcard ? new List<RestSelectedPath>() : ParseSelect(contextType, tokenizer, option);
        }

        /// <summary>
        /// This is also an iterator, so each expand path and its nested options are parsed only as
        /// the caller enumerates. A path with no last segment ends the sequence early.
        /// </summary>
        private static IEnumerable<RestExpandPath> ParseExpand(RestComplexType contextType, QueryTokenizer tokenizer, RestPathOption option)
        {
            do
            {
                RestPath path = RestPath.ParseFromTokenizer(contextType, tokenizer, option | RestPathOption.SelectOrExpand);

                RestPathSegment lastSegment = path.Last;
                if (lastSegment == null)
                    yield break;

                var last = lastSegment as RestPathNavigationSegment;

                // Only a navigation segment supplies currentType. Any other segment gives null,
                // which throws unless AllowCustomPath is set. A collection navigation uses its
                // item type, so nested options apply to each item.
                RestType currentType = last != null ? last.TypeReference : null;
                if (currentType == null && (option & RestPathOption.AllowCustomPath) == 0)
                    throw new RestTokenizerException(string.Format(StringLookup.tt("", 62012), lastSegment.Name));
                if (currentType is RestCollectionType)
                    currentType = (currentType as RestCollectionType).ItemType;

                // Each expand gets its own nested option object, whose wildcard starts true.
                RestExpandPath expand = new RestExpandPath(path)
                {
                    SelectAndExpand = new RestSelectAndExpandOption()
                };
                // Options inside the parentheses are name=value pairs separated by semicolons, and
                // names are compared case-insensitively. An unrecognised name is consumed with its
                // equals sign, but nothing reads its value.
                if (tokenizer.TryConsume(TokenKind.OpenParen))
                {
                    do
                    {
                        if (tokenizer.TryConsumeWithValue(TokenKind.Identifier, out object identifier))
                        {
                            string identifierString = identifier.ToString();
                            tokenizer.Expect(TokenKind.Equal);
                            if (string.Equals(identifierString, StringLookup.tt("", 60877), System.StringComparison.OrdinalIgnoreCase))
                            {
                                expand.Count = RestQueryParser.ReadCount(currentType, tokenizer);
                            }
                            else if (string.Equals(identifierString, StringLookup.tt("", 58812), System.StringComparison.OrdinalIgnoreCase))
                            {
                                expand.Skip = RestQueryParser.ReadSkip(currentType, tokenizer);
                            }
                            else if (string.Equals(identifierString, StringLookup.tt("", 59384), System.StringComparison.OrdinalIgnoreCase))
                            {
                                expand.SkipToken = RestQueryParser.ReadSkipToken(currentType, tokenizer);
                            }
                            else if (string.Equals(identifierString, StringLookup.tt("", 59469), System.StringComparison.OrdinalIgnoreCase))
                            {
                                expand.Top = RestQueryParser.ReadTop(currentType, tokenizer);
                            }
                            else if (string.Equals(identifierString, StringLookup.tt("", 57528), System.StringComparison.OrdinalIgnoreCase))
                            {
                                expand.Filter = RestFilterOption.ParseComplexFilter(currentType as RestComplexType, tokenizer, option);
                            }
                            else if (string.Equals(identifierString, StringLookup.tt("", 57666), System.StringComparison.OrdinalIgnoreCase))
                            {
                                expand.OrderBy = RestOrderByOption.ParseOrderBy(currentType as RestComplexType, tokenizer, option);
                            }
                            else if (string.Equals(identifierString, StringLookup.tt("", 59558), System.StringComparison.OrdinalIgnoreCase))
                            {
                                // The nested select writes straight into the nested option's list
                                // and wildcard flag. AddRange enumerates the lazy sequence at
                                // once, so the select is parsed here, in order.
                                expand.SelectAndExpand._selected.AddRange(ParseSelect(currentType as RestComplexType, tokenizer, option, out expand.SelectAndExpand.wildcard));
                            }
                            else if (string.Equals(identifierString, StringLookup.tt("", 59464), System.StringComparison.OrdinalIgnoreCase))
                            {
                                expand.Search = RestSearchOption.ReadSearch(tokenizer, option);
                            }
                            else if (string.Equals(identifierString, StringLookup.tt("", 61205), System.StringComparison.OrdinalIgnoreCase))
                            {
                                // Nested expands always use AllowCustomPath instead of the
                                // caller's option, so a path that does not end in a navigation
                                // segment is accepted there.
                                expand.SelectAndExpand._selected.AddRange(ParseExpand(currentType as RestComplexType, tokenizer, RestPathOption.AllowCustomPath));
                            }
                        }
                    } while (tokenizer.TryConsume(TokenKind.Semicolon));
                    tokenizer.Expect(TokenKind.CloseParen);
                }

                yield return expand;
            } while (tokenizer.TryConsume(TokenKind.Comma));
        }

        /// <summary>
        /// Select and expand come from separate tokenizers, and either may be null. Each must be
        /// consumed up to EndOfPath. The foreach loops drive the lazy parsers, so each EndOfPath
        /// check runs only after all items are read. The star check assigns o.wildcard before
        /// enumeration begins.
        /// </summary>
        internal static RestSelectAndExpandOption Parse(RestComplexType contextType, QueryTokenizer select, QueryTokenizer expand, RestPathOption option = RestPathOption.None)
        {
            RestSelectAndExpandOption o = new RestSelectAndExpandOption();
            if (select != null)
            {
                foreach (var p in ParseSelect(contextType, select, option, out o.wildcard))
                    o._selected.Add(p);
                select.Expect(TokenKind.EndOfPath);
            }
            if (expand != null)
            {
                foreach (var p in ParseExpand(contextType, expand, option))
                    o._selected.Add(p);
                expand.Expect(TokenKind.EndOfPath);
            }
            return o;
        }
    }
}
