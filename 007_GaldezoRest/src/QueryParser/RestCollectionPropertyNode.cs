/*
 * Represents a collection-valued property in the query tree, reached through an optional source
 * node or directly from the entry being filtered. Evaluate walks the source to a parent entry and
 * reads the property by name. When the value is a read-only entity collection, it lists it for the
 * current request context and wraps each entity lazily as a mapped entry of the item type.
 */
using System;
using System.Collections.Generic;
using Galdezo.Rest.Model;

namespace Galdezo.Rest.QueryParser {
  public sealed class RestCollectionPropertyNode : RestCollectionNode {
    private readonly RestPropertyType propertyType;
    private readonly RestSingleValueNode source;

    public override RestType ItemType {
      get { return ((RestCollectionType)this.propertyType.Type).ItemType; }
    }

    public override RestType TypeReference {
      get { return this.propertyType.Type; }
    }

    public RestSingleValueNode Source {
      get { return this.source; }
    }

    public string Name {
      get { return this.propertyType.Name; }
    }

    internal RestCollectionPropertyNode(RestSingleValueNode source, RestPropertyType propertyType) {
      this.source = source;
      this.propertyType = propertyType;
    }

    internal override object Evaluate(RestEntry entry, Dictionary<string, RangeVariable> lambdaSource, RestFilterFlags flags) {
      // Without a source, the property is read from the entry itself. A source that does not
      // evaluate to a RestEntry leaves parent null, so the value is null.
      var parent = source != null ? source.Evaluate(entry, lambdaSource, flags) as RestEntry : entry;
      var prop = parent != null ? parent[propertyType.Name] : null;
      if (prop == null && (flags & RestFilterFlags.SkipMissingProperties) == RestFilterFlags.SkipMissingProperties)
        throw new RestMissingPropertyException();
      object value = prop != null ? prop.Value : null;

      var list = value as IRestReadOnlyEntityCollection;
      if (list != null) {
        // Fetch is an iterator, so entities are wrapped only as the caller enumerates them.
        return Fetch(list.List(RestRequestContext.Current));
      }

      return value;
    }

    internal override object Simplify(RestEntry entry, Dictionary<string, RangeVariable> lambdaSource, RestFilterFlags flags) {
      // Returned unchanged, so no folding is done for collection properties.
      return this;
    }

    /// <summary>
    /// Yields "Orders" alone or, with a source, the source's text plus a slash, e.g.
    /// "Customer/Orders".
    /// </summary>
    public override string ToString() {
      var s = this.source;
      var str = string.Empty;
      if (s != null) {
        str = s.ToString() + '/' + str;
      }

      str += this.propertyType.Name;

      return str;
    }

    private IEnumerable<RestEntry> Fetch(IEnumerable<IRestEntity> list) {
      foreach (var item in list) {
        yield return new RestMappedEntry(this.ItemType as RestComplexType, item);
      }
    }
  }
}
