/*
 * Builds query-tree nodes for property access and for slash-separated property paths.
 * ResolvePropertyNode picks the node kind from the complex type's declared properties. It falls
 * back to an open-property node when the type is unknown or open, and throws otherwise. BuildPath
 * reads identifiers from the tokenizer and chains each new node onto the previous one as its
 * source.
 */
using System;
using Galdezo.Rest;
using Galdezo.Rest.Model;
using Galdezo.Rest.QueryParser;

internal sealed class NodeFactory {
  internal static RestNode CreatePropertyNode(RestSingleValueNode source, string name) {
    return ResolvePropertyNode(source, null, name);
  }

  internal static RestNode CreatePropertyNode(RestComplexType type, string name) {
    return ResolvePropertyNode(null, type, name);
  }

  /// <summary>
  /// When only a source is given, the type is taken from the source's TypeReference. If that is not
  /// a complex type, the name cannot be checked and an open-property node results.
  /// </summary>
  private static RestNode ResolvePropertyNode(RestSingleValueNode source, RestComplexType type, string name) {
    if (type == null && source != null) {
      type = source.TypeReference as RestComplexType;
    }
    if (type == null) {
      return new RestSingleValueOpenPropertyNode(source, name);
    }

    RestPropertyType property = type.FindProperty(name);
    if (property != null) {
      if (property.Type is RestCollectionType) {
        return new RestCollectionPropertyNode(source, property);
      }
      return new RestSingleValuePropertyNode(source, property);
    }

    if (type.OpenType) {
      return new RestSingleValueOpenPropertyNode(source, name);
    }

    // A name that is neither declared nor allowed by an open type is rejected with a tokenizer
    // exception built from the type's full name and the property name.
    throw new RestTokenizerException(string.Format(StringTable.tt("", 57762), type.FullName, name));
  }

  internal static RestSingleValueNode CreatePathNode(RestComplexType type, QueryTokenizer tokenizer) {
    return BuildPath(type, tokenizer, null);
  }

  internal static RestSingleValueNode BuildPath(RestComplexType type, QueryTokenizer tokenizer, string firstName) {
    RestSingleValueNode node = firstName != null ? CreatePropertyNode(type, firstName) as RestSingleValueNode : null;
    // The loop runs at least once while no node exists, then continues only after each consumed
    // slash, so "A/B/C" yields C with source B, whose source is A. If the cast yields null, as for
    // a collection property, the next identifier is resolved against type again.
    while (node == null || tokenizer.TryConsume(TokenKind.Slash)) {
      object name;
      // With no identifier the path ends here; if no node was built yet, the result is null.
      if (!tokenizer.TryConsumeWithValue(TokenKind.Identifier, out name)) {
        break;
      }
      if (node == null) {
        node = CreatePropertyNode(type, name.ToString()) as RestSingleValueNode;
      } else {
        node = CreatePropertyNode(node, name.ToString()) as RestSingleValueNode;
      }
    }
    return node;
  }
}
