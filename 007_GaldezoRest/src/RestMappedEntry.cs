/*
 * Exposes a non-null resource through its complex type. Property wrappers are created anew on each
 * lookup. Navigation properties become lazy navigation wrappers, and open types also expose their
 * extra dictionary keys. The entry is read-only, so the indexer setter throws
 * NotSupportedException.
 */
using Galdezo.Rest.Model;
using System;
using System.Collections.Generic;

namespace Galdezo.Rest {

	public sealed class RestMappedEntry : RestEntry {

    public override IEnumerable<RestProperty> Properties 
			=> GetProperties(RestPropertyAccessFlags.Read);

    internal RestMappedEntry(RestComplexType type, object resource) 
			: base(type, resource ?? throw new ArgumentNullException(nameof(resource))) { }

    public override IEnumerable<RestProperty> GetProperties(RestPropertyAccessFlags flags) {

			foreach (var p in Type.Properties) {
				var v = ResolveProperty(p.Name, flags, p);
				if (v != null)
					yield return v;
			}

			if (!Type.OpenType)
				yield break;

			var dict = Resource as IDictionary<string, object>;

			// Keys that match declared properties are skipped, so no property is yielded twice.
			foreach (var kv in dict) {
				if (Type.FindProperty(kv.Key) != null)
					continue;
				var p = ResolveProperty(kv.Key, flags);
				if (p != null)
					yield return p;
			}
		}

    public override RestProperty this[string name] { 
      get => ResolveProperty(name);
      set => throw new NotSupportedException();
    }

    private RestProperty ResolveProperty(
      string name,
      RestPropertyAccessFlags flags = RestPropertyAccessFlags.Read,
      RestPropertyType propertyType = null) {

			var p = propertyType ?? Type.FindProperty(name);

			// All requested flags must be present. A Read|Create property passes a Read request
			// but fails a Read|Modify request. On an open type, a failed declared property can
			// still be returned as a custom property if the dictionary holds its name.
			if (p != null && (p.Access & flags) == flags) {
				if (p is RestNavigationPropertyType)
					return new LazyNavigationProperty(Resource, p as RestNavigationPropertyType);
				else
					return new ModelPropertyBase(Resource, p);
			}

			if (Type.OpenType && (Resource as IDictionary<string, object>).TryGetValue(name, out var value)) {

				// The value's own type converts complex values and collections into entries.
				// Simple values stay as they are, and the raw value is kept when the conversion
				// gives null.
				var vt = Model.Get(value, false);

				if (vt != null) {
					var rv = GetValue(vt, value);
					if (rv != null)
						value = rv;
				}
				return new RestCustomProperty(name, value);
			}
			return null;
		}
	}
}
