/*
 * Abstract base for an entry that exposes a resource through a REST type. Subclasses supply the
 * property enumeration and the indexer. The base adds type checks, casting to a mapped entry,
 * writing the entry back into a resource, and conversion to dictionaries. ToObject converts
 * plainly, and the ToAuditObject overloads filter, mask and reduce navigation values to
 * references. Annotations share one empty dictionary until the first Set call gives the entry its
 * own.
 */
using Galdezo.Rest.Model;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Galdezo.Rest {
  public abstract class RestEntry {

    /// <summary>Property names of the requests policies and filters are tested with.</summary>
    public const string PROPERTY_CONTEXT = "context";
    public const string PROPERTY_OPERATION = "action";
    public const string PROPERTY_TYPE = "type";
    public const string PROPERTY_INPUT = "input";

    /// <summary>
    /// The type is stored as a RestType, but the Type property exposes it only as a
    /// RestComplexType, so Type is null for any other kind of type.
    /// </summary>
    private RestType type;
    private readonly object resource;

    /// <summary>
    /// Gets an <see cref="IEnumerable{T}"/> that can be used to
    /// enumerate the underlying <see cref="RestProperty"/>(s), that make up
    /// this <see cref="RestEntry"/> instance.
    /// </summary>
    public abstract IEnumerable<RestProperty> Properties {
      get;
    }

    /// <summary>
    /// Gets or sets the <see cref="RestProperty"/> with the specified name.
    /// </summary>
    /// <param name="name">The name of property.</param>
    public abstract RestProperty this[string name] {
      get;
      set;
    }

    public abstract IEnumerable<RestProperty> GetProperties(RestPropertyAccessFlags flags);

    /// <summary>
    /// Gets the RestComplexType that this <see cref="RestEntry"/> instance represents.
    /// </summary>
    public RestComplexType Type {
      get => type as RestComplexType;
      set => type = value;
    }

    public Type NativeType => type.NativeType;

    protected RestModel Model => type?.Model;

    public object Resource => resource;

    public IEnumerable<IRestAnnotation> Annotations {
      get => annotations.Values;
    }

    /// <summary>
    /// This dictionary is shared by every entry and must never be written to. Both Set overloads
    /// replace it with a private dictionary before adding anything.
    /// </summary>
    protected static readonly Dictionary<string, IRestAnnotation> emptyAnnotations
			= new Dictionary<string, IRestAnnotation>();

    protected Dictionary<string, IRestAnnotation> annotations
				= emptyAnnotations;

    protected RestEntry(RestType type, object resource) {
      this.type = type;
      this.resource = resource;
    }

    /// <summary>
    /// Returns true whenever the indexer finds the property, even if that property's value is null.
    /// </summary>
    public bool TryGetValue(string name, out object value) {

      var p = this[name];

      if (p != null) {
        value = p.Value;
        return true;
      }

      value = null;
      return false;
    }

    /// <summary>
    /// Returns null for a null type or value and passes simple values through unchanged. A
    /// collection type turns each item into an entry using the item type, and its result is null if
    /// the value is not enumerable. Any other type is converted into one entry.
    /// </summary>
    protected static object GetValue(RestType type, object value) {

      if (type == null || value == null)
        return null;

			if (type.Type == RestValueType.Simple)
				return value;

      if (type is RestCollectionType) {

        if (!(value is IEnumerable list))
          return null;

        var ct = (type as RestCollectionType).ItemType as RestComplexType;

        var nl = new List<RestEntry>();

        foreach (var l in list)
          nl.Add((RestEntry)type.Model.ToEntryAnnotated(l, ct));

        return nl;
      }

      return type.Model.ToEntryAnnotated(value, type as RestComplexType);
    }

    /// <summary>
    /// The model resolves the resource's own type. Simple types are rejected with a bad request,
    /// and the entry's values are then written into the resource in Modify mode.
    /// </summary>
    public void Update(object resource) {

			var t = Model.Get(resource, true);

			if (t.Type == RestValueType.Simple)
				throw new RestBadRequestException("Resource cannot be primitive.");

      (t as RestComplexType).PopulateFromEntry(
        null,
        resource,
        this,
        WriteMode.Modify,
        null,
        false);
    }

		/// <summary>
		/// Converts the entry recursively. Nested entries become dictionaries, and collections
		/// become lists whose entry items are converted too. A duplicate property name would make
		/// Dictionary.Add throw.
		/// </summary>
		public Dictionary<string, object> ToObject() {

			var ro = new Dictionary<string, object>();

			foreach (var p in Properties) {

				object value;
				if (p.Value is ICollection l) {

					var list = new List<object>();

					foreach (var i in l)
						list.Add(i is RestEntry ? (i as RestEntry).ToObject() : i);

					value = list;

				} else if (p.Value is RestEntry me) {
					value = me.ToObject();
				} else {
          value = p.Value;
        }

        ro.Add(p.Name, value);
			}

			return ro;
		}

    /// <summary>
    /// Prefers the resource's entity ID and then an ID property. Only when neither exists does it
    /// fall back to a full audit object.
    /// </summary>
    private object SerializeReferenceValue(RestComplexType type = null) {

      IRestEntity e = Resource as IRestEntity;

      if (e != null)
        return e.ID;

      if (TryGetValue(nameof(IRestEntity.ID), out var o))
        return o;

      return ToAuditObject(type);        
    }
    
    /// <summary>
    /// For open types a resolved type from the caller takes precedence over the entry's own type
    /// when looking up property metadata.
    /// </summary>
    public Dictionary<string, object> ToAuditObject(RestComplexType resolvedType = null) {
      
      var ro = new Dictionary<string, object>();

      if (TryGetAnnotation(ODataAnnotation.TypeName, out var an) && an.Value != null)
          ro.Add(ODataAnnotation.TypeToType, an.Value);

      RestComplexType type;

      if (Type.OpenType && resolvedType != null)
        type = resolvedType;
      else
        type = Type;

      foreach (var p in Properties) {

				var pt = type.FindProperty(p.Name);
        var ct = pt?.Type as RestComplexType;

        // A property with metadata is dropped if it is not audited. It is also dropped if it is
        // neither a key nor creatable or modifiable. For example, an audited read-only non-key
        // property is skipped, while a read-only key is kept. A property with no metadata is
        // always kept.
        if (pt != null && (!pt.Audit || (!pt.Key && (pt.Access & (RestPropertyAccessFlags.Create | RestPropertyAccessFlags.Modify)) == 0)))
          continue;

        string name = p.Name;
        object value;

        // Sensitive values are masked. An association annotation replaces the value and adds a
        // suffix to the name. Otherwise, navigation values are reduced to references and other
        // nested entries recurse.
        if (pt?.Sensitive == true)
          value = "***";
        else if (p.TryGetAnnotation(ODataAnnotation.AssociationName, out an) && an.Value != null) {
          name += ODataAnnotation.SuffixNavigation;
          value = an.Value;

        } else {
          bool isNavigation = p is LazyNavigationProperty;

          if (isNavigation)
            name += ODataAnnotation.TypeToType;

          if (p.Value is ICollection l) {
            var list = new List<object>();

            foreach (var i in l)
              if (i is RestEntry re)
                list.Add(isNavigation ? re.SerializeReferenceValue(ct) : re.ToAuditObject(ct));
              else
                list.Add(i);

            value = list;

          } else if (p.Value is RestEntry me) {
            value = isNavigation ? me.SerializeReferenceValue(ct) : me.ToAuditObject(ct);
          } else {
            value = p.Value;
          }
        }

        ro.Add(name, value);
      }

      return ro;
    }

    /// <summary>
    /// This overload follows the same path, but operation parameters decide auditing and masking. A
    /// property with no matching parameter is kept, and no type annotation is written.
    /// </summary>
    public Dictionary<string, object> ToAuditObject(RestOperationType operationType) {

      var ro = new Dictionary<string, object>();

      foreach (var p in Properties) {

        var op = operationType.FindParameter(p.Name);
        var ct = op?.Converter as RestComplexType;

        if (op?.IsAudited == false)
          continue;

        string name = p.Name;
        object value;
  
        if (op?.IsSensitive == true)
          value = "***";
        else if (p.TryGetAnnotation(ODataAnnotation.AssociationName, out var an) && an.Value != null) {
          name += ODataAnnotation.SuffixNavigation;
          value = an.Value;
  
        } else {
          bool isNavigation = p is LazyNavigationProperty;

          if (isNavigation)
            name += ODataAnnotation.TypeToType;

          if (p.Value is ICollection l) {
            var list = new List<object>();

            foreach (var i in l)
            if (i is RestEntry re)
              list.Add(isNavigation ? re.SerializeReferenceValue(ct) : re.ToAuditObject(ct));
            else
              list.Add(i);
  
            value = list;

          } else if (p.Value is RestEntry me) {
            value = isNavigation ? me.SerializeReferenceValue(ct) : me.ToAuditObject(ct);
          } else {
            value = p.Value;
          }
        }

        ro.Add(name, value);
      }

      return ro;
    }

		/// <summary>
		/// An entry backed by a plain Dictionary&lt;string, object&gt; never matches any type. Is
		/// compares full names, IsOf(string) compares type names and IsOf(RestType) checks
		/// inheritance.
		/// </summary>
		public bool Is(string type) => Type.NativeType == typeof(Dictionary<string, object>) ? false : Type.MatchesFullName(type);

		public bool IsOf(RestType type) => Type.NativeType == typeof(Dictionary<string, object>) ? false : Type.InheritsFrom(type);
    public bool IsOf(string type) => Type.NativeType == typeof(Dictionary<string, object>) ? false : Type.MatchesTypeName(type);

    /// <summary>
    /// Returns null when the name is unknown to the model or the entry's type does not inherit from
    /// it. Otherwise it wraps the same resource under the new type.
    /// </summary>
    public RestEntry Cast(string type) {

      var t = Model.Get(type);

      if (t == null || !IsOf(t))
        return null;

      return new RestMappedEntry(t as RestComplexType, Resource);
    }

    /// <summary>
    /// On the first write the shared empty dictionary is swapped for the entry's own. A later
    /// annotation with the same name replaces the earlier one.
    /// </summary>
    public void Set(IRestAnnotation annotation) {
      if (annotations == emptyAnnotations)
        annotations = new Dictionary<string, IRestAnnotation>(1);

      annotations[annotation.Name] = annotation;
    }

    public void Set(IEnumerable<IRestAnnotation> annotations) {
      if (this.annotations == emptyAnnotations)
        this.annotations = new Dictionary<string, IRestAnnotation>(1);
      
      foreach (var a in annotations)
        this.annotations[a.Name] = a;
    }

    public bool TryGetAnnotation(string name, out IRestAnnotation annotation) {
      return annotations.TryGetValue(name, out annotation);
    }
  }
}
