/*
 * Parses filter text into a tree of REST nodes using two stacks and a precedence table.
 * ParseExpression pushes operands and operators and reduces them into unary, binary and RestInNode
 * nodes. It calls ParseIdentifier for property paths, type casts, counts and
 * RestAllNode/RestAnyNode lambdas, and calls the argument-list parsers for function calls and
 * parenthesized lists. Lambda bodies recurse into ParseExpression with a copied range-variable
 * dictionary. ParseFilter and ParseComplexFilter are the entry points, and Optimize simplifies a
 * parsed tree against an entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser
{
    public sealed class RestFilterOption
    {
        private readonly RestModel model;
        private readonly RestSingleValueNode expression;

        public RestModel Model => model;
        public RestSingleValueNode Expression => expression;

        private RestFilterOption(RestModel model, RestSingleValueNode expression)
        {
            this.model = model;
            this.expression = expression;
        }

        /// <summary>
        /// Lower numbers bind tighter. A stacked operator is reduced while its number is less than
        /// or equal to the incoming one's, so equal numbers reduce left to right. Example: a eq 1
        /// and b eq 2. The "and" token (4) finds "eq" (3) on the stack and reduces a eq 1 first.
        /// The second "eq" (3) does not reduce "and" (4), so the final loop builds b eq 2 and then
        /// the conjunction.
        /// </summary>
        private static readonly Dictionary<string, int> OperatorPrecedence = new Dictionary<string, int>()
        {
            {StringLookup.tt("", 62523), 4},
            {"and", 4},
            {"or", 5},
            {StringLookup.tt("", 62160), 5},
            {StringLookup.tt("", 57350), 2},
            {StringLookup.tt("", 63112), 2},
            {"eq", 3},
            {"ne", 3},
            {"gt", 3},
            {"ge", 3},
            {"lt", 3},
            {"le", 3},
            {StringLookup.tt("", 61927), 3},
            {StringLookup.tt("", 63650), 1},
            {StringLookup.tt("", 63077), 0}
        };
        
        /// <summary>
        /// Reads comma-separated argument expressions up to the closing parenthesis, which it
        /// leaves for the caller to consume. An immediate close gives an empty list. A missing
        /// argument makes ParseExpression return null, which throws here.
        /// </summary>
        private static IEnumerable<RestNode> ParseArgumentExpressionList(RestModel model, RestComplexType contextType, QueryTokenizer tokenizer, Dictionary<string, RangeVariableType> rangeVariables, RestPathOption pathOption)
        {
            List<RestNode> expressions = new List<RestNode>();

            if (tokenizer.Matches(TokenKind.CloseParen))
                return expressions;
            do
            {
                RestNode expression = ParseExpression(model, contextType, tokenizer, rangeVariables, pathOption);
                if (expression == null)
                    throw new RestTokenizerException(StringLookup.tt("", 62209));
                expressions.Add(expression);
            } while (tokenizer.TryConsume(TokenKind.Comma));
            return expressions;
        }

        /// <summary>
        /// Parses the same way as the argument list but with its own error text. Its result becomes
        /// the single RestCollectionConstantNode pushed after the operator that is reduced into a
        /// RestInNode.
        /// </summary>
        private static IEnumerable<RestNode> ParseCollectionArgumentExpressionList(RestModel model, RestComplexType contextType, QueryTokenizer tokenizer, Dictionary<string, RangeVariableType> rangeVariables, RestPathOption pathOption)
        {
            List<RestNode> expressions = new List<RestNode>();

            if (tokenizer.Matches(TokenKind.CloseParen))
                return expressions;
            do
            {
                RestNode expression = ParseExpression(model, contextType, tokenizer, rangeVariables, pathOption);
                if (expression == null)
                    throw new RestTokenizerException(StringLookup.tt("", 63370));
                expressions.Add(expression);
            } while (tokenizer.TryConsume(TokenKind.Comma));
            return expressions;
        }

        /// <summary>
        /// Resolves a path that starts at identifier. A range variable name takes priority over a
        /// property of contextType. Each further segment becomes a property access, a cast when the
        /// model knows the segment as a type, a count node, or a lambda over a collection. A count
        /// or lambda ends the path and is returned at once.
        /// </summary>
        private static RestNode ParseIdentifier(RestModel model, RestComplexType contextType, QueryTokenizer tokenizer, Dictionary<string, RangeVariableType> rangeVariables, string identifier)
        {
            RestNode node = null;
            if (rangeVariables.TryGetValue(identifier, out RangeVariableType rangeVar))
            {
                node = new RestRangeVariableNode(rangeVar);
            }
            else if (identifier != null)
            {
                node = NodeFactory.CreatePropertyNode(contextType, identifier);
            }

            // With no start node, cast checks fall back to contextType. ParseFilter passes null
            // for contextType, and a null currentType lets any cast through.
            RestType currentType = node != null ? node.TypeReference : contextType;

            // While node is null, the next identifier is read without a slash. After that, each
            // segment must follow a slash. If no identifier follows, the path ends with the slash
            // already consumed.
            while (node == null || tokenizer.TryConsume(TokenKind.Slash))
            {
                if (!tokenizer.TryConsumeWithValue(TokenKind.Identifier, out object segment))
                    break;
                string segmentString = segment.ToString();
                // A RestSingleValueOpenPropertyNode is rewrapped as a
                // RestCollectionOpenPropertyNode when the segment is one of the three names the
                // collection branch accepts, so that branch can handle it.
                if (node is RestSingleValueOpenPropertyNode)
                {
                    if (segmentString.Equals(StringLookup.tt("", 60587)) || segmentString.Equals(StringLookup.tt("", 62523)) || segmentString.Equals(StringLookup.tt("", 60534)))
                        node = new RestCollectionOpenPropertyNode(node as RestSingleValueOpenPropertyNode);
                }
                // On a collection only the count name or one of the two lambda names is allowed;
                // any other segment throws.
                if (node is RestCollectionNode collectionNode)
                {
                    if (segmentString.Equals(StringLookup.tt("", 60587)))
                    {
                        return new RestCountNode(model, collectionNode);
                    }
                    if (!segmentString.Equals(StringLookup.tt("", 62523)) && !segmentString.Equals(StringLookup.tt("", 60534)))
                        throw new RestTokenizerException(StringLookup.tt("", 61281));
                    tokenizer.Expect(TokenKind.OpenParen);
                    tokenizer.ExpectWithValue(TokenKind.Identifier, out object rangeVariableName);
                    // The range variable takes the collection's item type, so paths that start
                    // with its name resolve against each item.
                    RangeVariableType rangeVariable = new RangeVariableType(rangeVariableName.ToString(), collectionNode.ItemType);
                    tokenizer.Expect(TokenKind.Colon);
                    // The outer variables are copied before the new one is added. The variable is
                    // therefore visible only in this lambda body, and a same-named outer variable
                    // is shadowed without being overwritten in the caller's dictionary.
                    rangeVariables = new Dictionary<string, RangeVariableType>(rangeVariables, StringComparer.OrdinalIgnoreCase) {[rangeVariable.Name] = rangeVariable};
                    // The body is parsed with RestPathOption.None rather than the caller's option.
                    // It must be a single value or the parse throws.
                    var expressionNode = ParseExpression(model, contextType, tokenizer, rangeVariables, RestPathOption.None) as RestSingleValueNode;
                    if (expressionNode == null)
                        throw new RestTokenizerException(StringLookup.tt("", 61767));
                    // ParseExpression stops at this unmatched parenthesis without consuming it, so
                    // it is consumed here.
                    tokenizer.Expect(TokenKind.CloseParen);
                    if (segmentString.Equals(StringLookup.tt("", 62523)))
                        return new RestAllNode(model, collectionNode, rangeVariable, expressionNode);
                    return new RestAnyNode(model, collectionNode, rangeVariable, expressionNode);
                }
                // A segment that names a model type is a cast. It is allowed only up or down the
                // inheritance chain of the current type; otherwise the parse throws with both type
                // names.
                var type = model.Get(segmentString);
                if (type != null)
                {
                    if (currentType == null || type.InheritsFrom(currentType) || currentType.InheritsFrom(type))
                        node = new RestConvertNode(node as RestSingleValueNode, type);
                    else
                        throw new RestTokenizerException(string.Format(StringLookup.tt("", 62097), currentType.FullName, type.FullName));
                }
                else
                {
                    // Any other segment is read as a property of the previous node.
                    node = NodeFactory.CreatePropertyNode(node as RestSingleValueNode, segmentString);
                }

                // The latest type is recorded so the next cast is checked against it.
                currentType = node.TypeReference;
            }

            return node;
        }

        /// <summary>
        /// Parses one expression by the shunting-yard method. An incoming operator first reduces
        /// stacked operators that bind at least as tightly, and the rest are reduced at a closing
        /// parenthesis or at the end. It returns null on empty input. It stops without consuming
        /// the first token it cannot use, such as a comma or an unmatched closing parenthesis,
        /// which lets callers parse lists and lambda bodies.
        /// </summary>
        private static RestNode ParseExpression(RestModel model, RestComplexType contextType, QueryTokenizer tokenizer, Dictionary<string, RangeVariableType> rangeVariables, RestPathOption pathOption)
        {
            var operatorStack = new Stack<string>(8);
            var operandStack = new Stack<RestNode>(16);
          
            object value = null;
            if (tokenizer.AtEnd)
                return null;
            while (true)
            {
                if (tokenizer.TryConsume(TokenKind.OpenParen))
                {
                    // The string pushed here marks the open parenthesis. Reductions stop at it,
                    // and the matching close pops it.
                    operatorStack.Push(StringLookup.tt("", 57775));
                }
                else if (tokenizer.TryConsumeWithValue(TokenKind.StringLiteral, out value))
                {
                    operandStack.Push(new RestConstantNode(model, value as string));
                }
                else if (tokenizer.TryConsumeWithValue(TokenKind.Int32, out value))
                {
                    // The Int32 token's value is unboxed as long, so the tokenizer must box it as
                    // a long for this cast to succeed.
                    operandStack.Push(new RestConstantNode(model, ((long)value)));
                }
                else if (tokenizer.TryConsumeWithValue(TokenKind.Boolean, out value))
                {
                    operandStack.Push(new RestConstantNode(model, ((bool)value)));
                }
                else if (tokenizer.TryConsumeWithValue(TokenKind.NullValue, out value))
                {
                    operandStack.Push(new RestConstantNode(model, null));
                }
                else if (tokenizer.TryConsumeWithValue(TokenKind.Identifier, out value))
                {
                    string identifier = value.ToString();
                    // Identifiers in the precedence table are operators. Any other identifier is a
                    // function call when followed by an open parenthesis, and a property path
                    // otherwise.
                    if (OperatorPrecedence.TryGetValue(identifier, out int valuePrecedence))
                    {
                        // The operator later reduced into a RestUnaryOperatorNode is pushed
                        // without reducing the stack first.
                        if (!identifier.Equals(StringLookup.tt("", 61408)))
                        {
                            while (
                                operatorStack.Count > 0 && operatorStack.Peek() != StringLookup.tt("", 57775) &&
                                OperatorPrecedence[operatorStack.Peek()] <= valuePrecedence)
                            {
                                // Arguments are evaluated left to right, so each constructor gets
                                // the most recently pushed operand first. A binary node gets its
                                // right operand before its left, and a RestInNode gets the
                                // collection before the single value.
                                string operatorString = operatorStack.Pop();
                                if (operatorString.Equals(StringLookup.tt("", 61408)))
                                    operandStack.Push(new RestUnaryOperatorNode(model, operatorString, operandStack.Pop() as RestSingleValueNode));
                                else if (operatorString.Equals(StringLookup.tt("", 60369)))
                                    operandStack.Push(new RestInNode(model, operandStack.Pop() as RestCollectionNode, operandStack.Pop() as RestSingleValueNode));
                                else
                                    operandStack.Push(new RestBinaryOperatorNode(model, operatorString, operandStack.Pop() as RestSingleValueNode, operandStack.Pop() as RestSingleValueNode));
                            }
                        }

                        operatorStack.Push(identifier);
                        // For the operator reduced into a RestInNode, a parenthesized list right
                        // after it is parsed whole and pushed as one collection operand. Without a
                        // parenthesis, the next operand is parsed normally.
                        if (identifier.Equals(StringLookup.tt("", 60369)))
                        {
                            if (tokenizer.TryConsume(TokenKind.OpenParen))
                            {
                                var collection = ParseCollectionArgumentExpressionList(model, contextType, tokenizer, rangeVariables, pathOption);
                                tokenizer.Expect(TokenKind.CloseParen);
                                operandStack.Push(new RestCollectionConstantNode(model, collection));

                            }

                        }
                        
                    }
                    else
                    {
                        // The arguments become a RestSingleValueFunctionNode named by the
                        // identifier. The list parser leaves the closing parenthesis for Expect.
                        if (tokenizer.TryConsume(TokenKind.OpenParen))
                        {
                            var arguments = ParseArgumentExpressionList(model, contextType, tokenizer, rangeVariables, pathOption);
                            tokenizer.Expect(TokenKind.CloseParen);
                            operandStack.Push(new RestSingleValueFunctionNode(identifier, arguments.ToArray()));
                        }
                        else
                        {
                            operandStack.Push(ParseIdentifier(model, contextType, tokenizer, rangeVariables, identifier));
                        }
                      
                    }
                }
                else if (tokenizer.Matches(TokenKind.CloseParen))
                {
                    // Operators down to the nearest open marker are reduced. If no marker remains,
                    // the parenthesis belongs to a caller, such as an argument list or lambda, and
                    // parsing stops without consuming it.
                    while (operatorStack.Count > 0 && operatorStack.Peek() != StringLookup.tt("", 57775))
                    {
                        string operatorString = operatorStack.Pop();
                        if (operatorString.Equals(StringLookup.tt("", 61408)))
                            operandStack.Push(new RestUnaryOperatorNode(model, operatorString, operandStack.Pop() as RestSingleValueNode));
                        else if (operatorString.Equals(StringLookup.tt("", 60369)))
                            operandStack.Push(new RestInNode(model, operandStack.Pop() as RestCollectionNode, operandStack.Pop() as RestSingleValueNode));
                        else
                            operandStack.Push(new RestBinaryOperatorNode(model, operatorString, operandStack.Pop() as RestSingleValueNode, operandStack.Pop() as RestSingleValueNode));
                    }
                    if (operatorStack.Count == 0)
                    {
                        break;
                    }

                    // Consumes the parenthesis and pops its open marker, leaving the reduced value
                    // on the operand stack.
                    tokenizer.Read();
                    operatorStack.Pop();
                }
                else
                {
                    // Any other token, including a comma, ends this expression and stays unread.
                    break;
                }
            }
            // An open marker still on the stack stops this loop and leaves the operator stack
            // non-empty, which the check below turns into an error.
            while (operatorStack.Count > 0 && operatorStack.Peek() != StringLookup.tt("", 57775))
            {
                string operatorString = operatorStack.Pop();
                if (operatorString.Equals(StringLookup.tt("", 61408)))
                    operandStack.Push(new RestUnaryOperatorNode(model, operatorString, operandStack.Pop() as RestSingleValueNode));
                else if (operatorString.Equals(StringLookup.tt("", 60369)))
                    operandStack.Push(new RestInNode(model, operandStack.Pop() as RestCollectionNode, operandStack.Pop() as RestSingleValueNode));
                else
                    operandStack.Push(new RestBinaryOperatorNode(model, operatorString, operandStack.Pop() as RestSingleValueNode, operandStack.Pop() as RestSingleValueNode));
            }

            // A well-formed expression leaves exactly one operand. Two operands with no operator
            // between them, or an unclosed parenthesis, leave extra items and throw.
            RestNode result = operandStack.Count > 0 ? operandStack.Pop() : null;
            if (operatorStack.Count > 0 || operandStack.Count > 0)
                throw new RestTokenizerException(StringLookup.tt("", 59102));
            return result;
        }

        /// <summary>
        /// Simplifies the expression against the entry. A result that is not a RestSingleValueNode
        /// is wrapped in a RestConstantNode. A new option is returned and this one is left
        /// unchanged.
        /// </summary>
        public RestFilterOption Optimize(RestEntry entry)
        {
            var result = Expression.Simplify(entry, null, RestFilterFlags.Default);

            if (!(result is RestSingleValueNode node))
                node = new RestConstantNode(this.Model, result);

            return new RestFilterOption(this.Model, node);
        }


        /// <summary>
        /// Parses a top-level filter with no context type and an empty, case-insensitive
        /// range-variable dictionary. A null or non-single-value result throws. Tokens after the
        /// expression are left for the caller.
        /// </summary>
        internal static RestFilterOption ParseFilter(RestModel model, QueryTokenizer tokenizer, RestPathOption option = RestPathOption.None)
        {
            var expressionNode = ParseExpression(model, null, tokenizer, new Dictionary<string, RangeVariableType>(StringComparer.OrdinalIgnoreCase), option) as RestSingleValueNode;
            if (expressionNode != null)
                return new RestFilterOption(model, expressionNode);
            throw new RestTokenizerException(StringLookup.tt("", 61311));
        }

        /// <summary>
        /// Works like ParseFilter but resolves bare property names against complex and takes the
        /// model from it. Filters nested in an expand come through here.
        /// </summary>
        internal static RestFilterOption ParseComplexFilter(RestComplexType complex, QueryTokenizer tokenizer, RestPathOption option = RestPathOption.None)
        {
            var expressionNode = ParseExpression(complex.Model, complex, tokenizer, new Dictionary<string, RangeVariableType>(StringComparer.OrdinalIgnoreCase), option) as RestSingleValueNode;
            if (expressionNode != null)
                return new RestFilterOption(complex.Model, expressionNode);
            throw new RestTokenizerException(StringLookup.tt("", 61169));
        }
    }
}
