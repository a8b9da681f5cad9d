using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser
{
    /// <summary>Represents a parsed OData path.</summary>
    public sealed class RestPath
    {
        private readonly RestPathSegment[] _path;

        /// <summary>Gets the first segment of the path.</summary>
        public RestPathSegment First 
        {
            get
            {
                if (_path.Length == 0)
                    return null;
                
                return _path[0];
            }
        }

        /// <summary>Gets the last segment of the path.</summary>
        public RestPathSegment Last
        {
            get
            {
                if (_path.Length == 0)
                    return null;
                
                return _path[_path.Length - 1];
            }
        }

        /// <summary>Gets the segment count.</summary>
        public int Count => _path.Length;

        public IEnumerable<RestPathSegment> Segments => _path;

        private RestPath()
        {
            _path = Array.Empty<RestPathSegment>();
        }

        internal RestPath(params RestPathSegment[] path)
        {
            _path = path.ToArray();
        }
        
        private RestPath(IEnumerable<RestPathSegment> path)
        {
            _path = path.ToArray();
        }

        /// <summary>Gets the n-th segment.</summary>
        public RestPathSegment this[int index]
        {
            get
            {
                if (index < 0 || index >= Count)
                    throw new ArgumentOutOfRangeException();

                return _path[index];
            }
        }

        /// <inheritdoc />
        public override string ToString()
        {
            if (_path.Length == 0)
                return "/";

            var sb = new StringBuilder(16);

            for (var i = 0; i < _path.Length; i++)
            {
                sb.Append('/');
                sb.Append(_path[i].Name);
            }

            return sb.ToString();
        }

        /// <summary>Gets the partial path.</summary>
        /// <param name="count">Number of path segments counting from the first.</param>
        public string ToString(int count)
        {
            if (count == 0)
                return "/";
            
            if (count < 0 || count > _path.Length)
                throw new ArgumentOutOfRangeException();

            var sb = new StringBuilder(16);

            for (var i = 0; i < count; i++)
            {
                sb.Append('/');
                sb.Append(_path[i].Name);
            }
            
            return sb.ToString();
        }

        /// <summary>Parses the custom parameter syntax.</summary>
        private static IEnumerable<KeyValuePair<string, object>> ParseCustomParameters(QueryTokenizer tokenizer)
        {
            // Read the '('
            if (tokenizer.Read() != TokenKind.OpenParen)
                throw new RestTokenizerException("Invalid custom parameters");
            
            // We might have an empty set "()", which must end the input
            if (tokenizer.TryConsume(TokenKind.CloseParen))
            {
                if (tokenizer.AtEnd)
                    yield break;

                throw new RestTokenizerException("Invalid custom parameters");
            }

            do
            {
                // Read optional parameter alias
                string alias = null;
                var kind = tokenizer.ReadWithValue(out var value);
                if (kind == TokenKind.Identifier && tokenizer.TryConsume(TokenKind.Equal))
                {
                    alias = Uri.UnescapeDataString(value.ToString());
                    kind = tokenizer.ReadWithValue(out value);
                }

                // Parse value (boolean, number, null)
                if (kind == TokenKind.Identifier && value is string)
                {
                    var stringValue = value as string;

                    if (stringValue.Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        value = true;
                    }
                    else if (stringValue.Equals("false", StringComparison.OrdinalIgnoreCase))
                    {
                        value = false;
                    }
                    else if (Int32.TryParse(stringValue, out var asNum))
                    {
                        value = asNum;
                    }
                    else if (stringValue.Equals("null", StringComparison.OrdinalIgnoreCase))
                    {
                        value = null;
                    }
                    else
                    {
                        throw new RestTokenizerException("Invalid custom parameter value");
                    }
                }
                // Parse a list of values
                else if (kind == TokenKind.OpenParen)
                {
                    var valueList = new List<object>();

                    do
                    {
                        // Read a collection item
                        kind = tokenizer.ReadWithValue(out value);

                        if (kind == TokenKind.Identifier && value is string)
                        {
                            var stringValue = value as string;

                            if (stringValue.Equals("true", StringComparison.OrdinalIgnoreCase))
                            {
                                value = true;
                            }
                            else if (stringValue.Equals("false", StringComparison.OrdinalIgnoreCase))
                            {
                                value = false;
                            }
                            else if (Int32.TryParse(stringValue, out var asNum))
                            {
                                value = asNum;
                            }
                            else if (stringValue.Equals("null", StringComparison.OrdinalIgnoreCase))
                            {
                                value = null;
                            }
                            else
                            {
                                throw new RestTokenizerException("Invalid custom parameter value");
                            }
                        }
                        else if (kind != TokenKind.NullValue)
                        {
                            throw new RestTokenizerException("Invalid custom parameter value");
                        }

                        valueList.Add(value);
                    } while (tokenizer.TryConsume(TokenKind.Comma));

                    // Move to next token
                    tokenizer.TryConsume(TokenKind.CloseParen);

                    value = valueList.ToArray();
                }
                else if (kind != TokenKind.NullValue)
                {
                    throw new RestTokenizerException("Invalid custom parameter value");
                }

                // Return the parameter
                yield return new KeyValuePair<string, object>(alias, value is string ? Uri.UnescapeDataString(value as string) : value);
            } while (tokenizer.TryConsume(TokenKind.Comma));
            
            // Read the ')'
            if (tokenizer.Read() != TokenKind.CloseParen)
                throw new RestTokenizerException("Invalid custom parameters");
        }

        /// <summary>Resolves the path segments.</summary>
        internal static IEnumerable<RestPathSegment> EnumerateSegments(RestType type, QueryTokenizer tokenizer, string pathText, RestPathOption options = RestPathOption.None)
        {
            // The name of the first segment was read by the caller
            var name = pathText;

            RestPathSegment segment = null;
            var isSelect = (options & RestPathOption.SelectOrExpand) != 0;
            var model = type.Model;

            while (true)
            {
                // Check for the special $batch and $metadata segments, but only if we're not resolving select segments
                if (!isSelect)
                {
                    if (segment == null)
                    {
                        if (name.Equals("$batch"))
                        {
                            segment = new RestPathBatchSegment();
                        }
                        else if (name.Equals("$metadata"))
                        {
                            segment = new RestPathMetadataSegment();
                        }
                    }
                    else
                    {
                        // Actions and special segments can't be followed by other segments
                        if (segment is RestPathOperationSegment operationSegment && operationSegment.Kind == RestOperationKind.Action)
                            throw new RestTokenizerException($"Invalid use of path segment '{segment.Name}' inside the $select option");

                        if (segment is RestPathSpecialSegment)
                            throw new RestTokenizerException($"Invalid use of path segment '{segment.Name}' inside the $select option");
                    }
                }
                
                // Resolve the path on a collection
                if (type is RestCollectionType collectionType)
                {
                    // Check for special properties '$count' and '$ref'
                    if (!isSelect && name.Length > 0 && name[0] == '$')
                    {
                        switch (name)
                        {
                            case "$count":
                                segment = new RestPathCountSegment(model);
                                break;

                            case "$ref" when collectionType is RestEntityCollectionType:
                                segment = new RestPathRefSegment();
                                break;

                            default:
                                throw new RestTokenizerException($"Invalid use of segment {collectionType.FullName}/{name}");
                        }
                    }
                    // Check for collection actions or functions, not allowed on the $select option
                    else if (!isSelect && tokenizer.Matches(TokenKind.OpenParen))
                    {
                        // Parse any custom function arguments
                        var arguments = ParseCustomParameters(tokenizer);

                        // Try and resolve the operation
                        var op = collectionType.FindOperation(name, arguments);
                        if (op != null)
                        {
                            // Validate the operation (functions have parameters, actions have not)
                            if (op.Kind == RestOperationKind.Function && arguments != null)
                            {
                                segment = new RestPathOperationSegment(op, arguments);
                            }
                            else
                            {
                                throw new RestTokenizerException($"Invalid use of {(arguments != null ? "function" : "action")} {collectionType.FullName}/{name}");
                            }
                        }
                        else if (arguments != null)
                        {
                            throw new RestTokenizerException($"No function '{name}' bound to collection '{collectionType.FullName}'");
                        }
                    }
                    // Otherwise try and resolve a type cast, then a parameterless operation and finally an entity key
                    else
                    {
                        // Maybe this is a type cast first
                        var castType = model.Get(name);

                        if (castType != null)
                        {
                            var derivedType = castType.IsInterface ? castType : collectionType.ResolveTarget(castType);

                            // Invalid type cast
                            if (derivedType == null)
                                throw new RestBadRequestException("Type '{0}' is no base type of '{1}'", collectionType.ItemType.FullName, castType.FullName);

                            // Found a valid type cast
                            segment = new RestPathCastSegment(derivedType);

                            // And strengthen the type to resolve the entity key
                            type = derivedType;
                        }
                        // Check for collection actions without the parens "()"
                        else if (!isSelect && collectionType.FindOperation(name, null) != null)
                        {
                            // An operation invoked without arguments
                            segment = new RestPathOperationSegment(collectionType.FindOperation(name, null));
                        }
                        else
                        {
                            // On a $select, continue resolving on the complex item type
                            if (isSelect && collectionType.ItemType?.Type == RestValueType.Complex)
                            {
                                type = collectionType.ItemType;
                                continue;
                            }
                            
                            // Otherwise the segment is an entity key
                            segment = new RestPathKeySegment(collectionType.ItemType, Uri.UnescapeDataString(name));
                        }
                    }
                }
                // Resolve the path on an entity type
                else if (type is RestComplexType complexType)
                {
                    // Check for the special property '$value'
                    if (!isSelect && name.Length > 0 && name[0] == '$')
                    {
                        if (segment is RestPathSpecialSegment)
                        {
                            // The $batch or $metadata segment found above stands as it is
                        }
                        else if (type is RestEntityType entityType && entityType.HasStream && String.Equals("$value", name))
                        {
                            segment = new RestPathValueSegment();
                        }
                        else
                        {
                            throw new RestTokenizerException($"Invalid use of segment {complexType.FullName}/{name}");
                        }
                    }
                    else
                    {
                        // The name could match either a property
                        var property = complexType.FindProperty(name);

                        if (property != null)
                        {
                            if (property is RestNavigationPropertyType)
                            {
                                segment = new RestPathNavigationSegment(property as RestNavigationPropertyType);
                            }
                            else
                            {
                                // Or a structural property
                                segment = new RestPathPropertySegment(property);
                            }
                        }
                        else
                        {
                            // Or an operation, but not on a $select
                            RestOperationType operation = null;

                            // Look for arguments in the form of (a=b,c=d)
                            if (!isSelect)
                            {
                                var arguments = tokenizer.Matches(TokenKind.OpenParen)
                                    ? ParseCustomParameters(tokenizer)
                                    : null;

                                if (type is RestEntityType entityType)
                                {
                                    // Try and resolve the operation
                                    operation = entityType.FindOperation(name, arguments);
                                    if (operation != null)
                                    {
                                        // Check for functions
                                        if (operation.Kind == RestOperationKind.Function && arguments != null)
                                        {
                                            segment = new RestPathOperationSegment(operation, arguments);
                                        }
                                        // Check for actions
                                        else if (operation.Kind == RestOperationKind.Action && arguments == null)
                                        {
                                            segment = new RestPathOperationSegment(operation);
                                        }
                                        else
                                        {
                                            throw new RestTokenizerException($"Invalid use of {(arguments != null ? "function" : "action")} {complexType.FullName}/{name}");
                                        }
                                    }
                                    else if (arguments != null)
                                    {
                                        throw new RestTokenizerException($"No function '{name}' bound to type '{complexType.FullName}'");
                                    }
                                }
                                else if (arguments != null)
                                {
                                    // Complex type don't support operations with parameters
                                    throw new RestTokenizerException($"No function '{name}' bound to type '{complexType.FullName}'");
                                }
                            }
                            
                            // Finally try a type cast
                            if (operation == null)
                            {
                                // Maybe this is a type cast first
                                var castType = model.Get(name);

                                if (castType != null)
                                {
                                    var derivedType = castType.IsInterface ? castType : complexType.ResolveTarget(castType);

                                    // Invalid type cast
                                    if (derivedType == null)
                                        throw new RestBadRequestException("Type '{0}' is no base type of '{1}'", complexType.FullName, castType.FullName);

                                    // Found a valid type cast
                                    segment = new RestPathCastSegment(derivedType);

                                    // Roll with the new type
                                    type = derivedType;
                                }
                                else if (complexType.OpenType || (options & RestPathOption.AllowCustomPath) != 0)
                                {
                                    segment = new RestPathOpenPropertySegment(name);
                                }
                                else
                                {
                                    throw new RestTokenizerException($"No property {name} on type {complexType.FullName}");
                                }
                            }
                        }
                    }
                }
                // Resolve the path segment on a primitive type
                else if (type is RestSimpleType)
                {
                    if (String.Equals("$value", name))
                    {
                        segment = new RestPathValueSegment();
                    }
                    else
                    {
                        throw new RestTokenizerException($"Invalid use of segment {type.FullName}/{name}");
                    }
                }
                // The open type service can resolve any path (this is a service context for open types)
                else if (type == null)
                {
                    segment = new RestPathOpenPropertySegment(name);
                }
                else
                {
                    throw new RestTokenizerException($"No members on primitive simple type '{type.FullName}'");
                }

                type = segment.TypeReference;

                yield return segment;

                // Stop when there is no next path segment
                if (!tokenizer.TryConsume(TokenKind.Slash) || tokenizer.AtEnd)
                    yield break;

                // Read the name of the path
                if (!tokenizer.TryConsumeWithValue(TokenKind.Identifier, out var value))
                    throw new RestTokenizerException("Invalid path separator in OData path");

                // Get the string version
                name = Uri.UnescapeDataString(value.ToString());
            }
        }

        /// <summary>Returns a path decoded from the uri path.</summary>
        internal static RestPath CreatePath(RestComplexType type, QueryTokenizer tokenizer, string pathText, RestPathOption options = RestPathOption.None)
        {
            return new RestPath(EnumerateSegments(type, tokenizer, pathText, options));
        }
        
        /// <summary>Parses the path of the URI and caches the path segments for later use.</summary>
        internal static RestPath ParseFromTokenizer(RestComplexType type, QueryTokenizer tokenizer, RestPathOption options = RestPathOption.None)
        {
            // Skip the leading '/'
            tokenizer.TryConsume(TokenKind.Slash);

            if (tokenizer.AtEnd)
                return new RestPath();
            
            // Resolve the path from the text value
            if (tokenizer.TryConsumeWithValue(TokenKind.Identifier, out var value))
                return CreatePath(type, tokenizer, Uri.UnescapeDataString(value.ToString()), options);

            throw new RestTokenizerException("Invalid URI path");
        }

        /// <summary>Parses the path of the URI and caches the path segments for later use.</summary>
        public static RestPath Parse(RestComplexType type, string path, RestPathOption options = RestPathOption.None)
        {
            return ParseFromTokenizer(type, new QueryTokenizer(path, ParseMode.URI), options);
        }
    }
}
