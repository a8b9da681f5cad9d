/*
 * Turns $search text into a set of terms: whitespace separates words, a double-quoted run becomes
 * one term with its spaces kept, and a doubled quote stands for one literal quote. Terms go into a
 * HashSet using OrdinalIgnoreCase, so repeats in any case collapse and Criteria enumerates in set
 * order, not input order. ReadSearch builds the same kind of option from tokens and reuses Parse
 * for a single string literal.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace Galdezo.Rest.QueryParser
{
    /// <summary>
    /// Defines the parsed search option, search option query the $search
    /// bit in an OData query.
    /// </summary>
    public sealed class RestSearchOption
    {
        private readonly IEnumerable<String> criteria;

        /// <summary>
        /// Gets the criteria in the search option.
        /// </summary>
        public IEnumerable<String> Criteria { get { return this.criteria; } }

        /// <summary>
        /// Private, so instances come only from Parse and ReadSearch, both of which pass a
        /// case-insensitive HashSet.
        /// </summary>
        private RestSearchOption(IEnumerable<String> criteria)
        {
            this.criteria = criteria;
        }

        /// <include file='../../../cooked-api-docs/doc-comments/RestSearchOption.xml' path='RestSearchOption/Parse/Docs'/>
        public static RestSearchOption Parse(String search)
        {
            var criteria = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            var buffer = new StringBuilder(search.Length);

            for (var index = 0; index < search.Length; index++)
            {
                var chr = search[index];

                switch (chr)
                {
                    case ' ':
                    case '\n':
                    case '\r':
                    case '\t':
                        // Consecutive whitespace adds nothing because only a non-empty buffer is
                        // flushed.
                        if (buffer.Length > 0)
                        {
                            criteria.Add(buffer.ToString());
                            buffer.Length = 0;
                        }
                        continue;
                    case '\"':
                        {
                            // A quote not followed by another quote opens a phrase; text already
                            // in the buffer is not flushed first, so ab"cd" yields the single term
                            // abcd.
                            if (index + 1 >= search.Length || search[index + 1] != '\"')
                            {
                                index++;
                                for (; index  < search.Length; index++)
                                {
                                    chr = search[index];
                                    if (chr == '\"')
                                    {
                                        // A lone quote closes the phrase and adds it; a doubled
                                        // quote inside the phrase appends one quote, and the
                                        // loop's increment skips the second.
                                        if (index + 1 >= search.Length || search[index + 1] != '\"')
                                        {
                                            criteria.Add(buffer.ToString());
                                            buffer.Length = 0;
                                            index++;
                                            break;
                                        }
                                        else
                                        {
                                            buffer.Append(search[index++]);
                                        }
                                    }
                                    else
                                    {
                                        buffer.Append(search[index]);
                                    }
                                }
                                continue;
                            } 
                            else
                        {
                                // Outside a phrase a doubled quote appends one literal quote and
                                // skips both characters, so a""b yields a"b.
                                buffer.Append(search[index++]);
                                continue;
                            }
                        }
                }
                buffer.Append(chr);
            }

            // Adds the last term, including a phrase whose closing quote never came; red "dark
            // blue" Red yields red and dark blue.
            if (buffer.Length > 0)
                criteria.Add(buffer.ToString());

            return new RestSearchOption(criteria);
        }

        internal static RestSearchOption ReadSearch(QueryTokenizer tokenizer, RestPathOption option)
        {
            var filters = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            Object value;

            // A single string literal is split by Parse, so its quotes and spaces are handled as
            // in a raw $search value.
            if (tokenizer.TryConsumeWithValue(TokenKind.StringLiteral, out value))
                return RestSearchOption.Parse(value.ToString());

            // Consecutive String, Boolean and Int32 tokens are kept as text and Not becomes "NOT";
            // the first token of any other kind ends the loop and is left for the caller.
            while (true)
            {
                if (tokenizer.TryConsumeWithValue(TokenKind.String, out value))
                    filters.Add(value.ToString());
                else if (tokenizer.TryConsumeWithValue(TokenKind.String, out value))
                    filters.Add(value.ToString());
                else if (tokenizer.TryConsumeWithValue(TokenKind.Boolean, out value))
                    filters.Add(value.ToString());
                else if (tokenizer.TryConsumeWithValue(TokenKind.Int32, out value))
                    filters.Add(value.ToString());
                else if (tokenizer.TryConsume(TokenKind.Not))
                    filters.Add("NOT");
                else
                    break;
            }

            return new RestSearchOption(filters);
        }
    }
}
