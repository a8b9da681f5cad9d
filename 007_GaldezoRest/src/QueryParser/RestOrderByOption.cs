/*
 * Parses a comma-separated order-by list into a linked chain of options, each holding a path
 * expression and a direction, with ThenBy pointing to the next key. The first option is returned,
 * or null when the text does not start with an identifier.
 */
using System;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser
{
    public sealed class RestOrderByOption
    {
        private RestOrderByOption()
        {
        }

        public RestOrderByDirection Direction { get; private set; }

        public RestSingleValueNode Expression { get; private set; }

        public RestOrderByOption ThenBy { get; private set; }

        /// <summary>
        /// Each key's path is read by NodeFactory.CreatePathNode. An optional following identifier
        /// must match one of two direction words, compared case-insensitively, or parsing throws.
        /// Without one, Direction keeps its default. The loop ends at the first key not followed by
        /// a comma.
        /// </summary>
        internal static RestOrderByOption ParseOrderBy(RestComplexType contextType, QueryTokenizer tokenizer, RestPathOption option = RestPathOption.None)
        {
            RestOrderByOption first = null;
            RestOrderByOption orderBy = null;
            while (tokenizer.Matches(TokenKind.Identifier))
            {
                // orderBy always points at the tail, so each new key is attached to the previous
                // key's ThenBy.
                if (orderBy != null)
                    orderBy = orderBy.ThenBy = new RestOrderByOption();
                else
                    orderBy = first = new RestOrderByOption();
                orderBy.Expression = NodeFactory.CreatePathNode(contextType, tokenizer);
                if (tokenizer.TryConsumeWithValue(TokenKind.Identifier, out object identifier))
                {
                    if (StringLookup.tt("", 61799).Equals(identifier.ToString(), StringComparison.OrdinalIgnoreCase))
                        orderBy.Direction = RestOrderByDirection.Asc;
                    else if (StringLookup.tt("", 58892).Equals(identifier.ToString(), StringComparison.OrdinalIgnoreCase))
                        orderBy.Direction = RestOrderByDirection.Desc;
                    else
                        throw new RestTokenizerException(string.Format(StringLookup.tt("", 63670), identifier));
                }
                if (!tokenizer.TryConsume(TokenKind.Comma))
                    break;
            }
            return first;
        }
    }
}
