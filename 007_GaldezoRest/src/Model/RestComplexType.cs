/*
 * Describes a reflected CLR class as a complex REST type and turns REST entries into instances of
 * it. The constructor records the name, flags and the constructor to call. ApplyResourceAttribute
 * then links the base type, builds the case-insensitive property table from annotated declared
 * properties plus inherited ones, computes the searchable subset, and hands non-entity types to
 * the type they extend, whose Extend adds proxy properties. Create and Load follow an X-Type
 * annotation to another registered type when it names one, build an instance with the
 * parameterless constructor, and fill it through PopulateFromEntry, which applies per-mode access,
 * required and nullability rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Collections;
using Galdezo.Rest.Annotations;

namespace Galdezo.Rest.Model
{
    /// <summary>Represents a complex resource type in the <see cref="RestModel"/>.</summary>
    public class RestComplexType : RestType
    {
        /// <summary>Accepts creation of entities with derived types.</summary>
        private readonly HashSet<string> familiarTypes = new HashSet<string>();

        /// <summary>Enclosed properties.</summary>
        protected readonly Dictionary<string, RestPropertyType> properties = new Dictionary<string, RestPropertyType>(8, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stays empty until OrderProperties runs; afterwards holds only searchable, readable
        /// properties sorted by value type.
        /// </summary>
        protected RestPropertyType[] searchProperties = Array.Empty<RestPropertyType>();


        /// <summary>Gets the constructor with complex entity as parameter of this complex type.</summary>
        protected readonly ConstructorInfo constructor;

        private readonly string fullName;
        protected RestComplexType baseType;
        /// <summary>
        /// Set only when the resource attribute names an Extends type; non-entity types add
        /// themselves to it through Extend at the end of ApplyResourceAttribute.
        /// </summary>
        protected readonly RestComplexType extends;
        /// <summary>
        /// Non-null only when this type extends nothing and its native type implements
        /// IRestExtendable; Extend throws when it is null.
        /// </summary>
        protected readonly List<RestComplexType> extensions;
        private readonly IRestAnnotation typeAnnotation;
        private readonly bool openType;
        private readonly bool ignore;
        /// <summary>
        /// Defaults to true, and the constructor keeps true when the type has no resource
        /// attribute.
        /// </summary>
        private readonly bool auditing = true;

        /// <summary>Gets whether or not this entity type can be extended.</summary>
        internal bool HasExtensions => extensions != null;

        /// <summary>Gets the type of this type.</summary>
        public override RestValueType Type => RestValueType.Complex;

        /// <summary>Gets the custom annotation of this complex type, or <c>null</c> if this type has no custom annotation.</summary>
        public override IRestAnnotation TypeAnnotation => typeAnnotation;

        /// <summary>Gets the qualified name of this complex type.</summary>
        public override string FullName => fullName;

        /// <summary>Gets the base complex type of this complex type.</summary>
        public override RestType BaseType => baseType;

        /// <summary>Gets whether or not object is an open type.</summary>
        public bool OpenType => openType;

        /// <summary>Gets a readonly list of enclosed properties.</summary>
        public IEnumerable<RestPropertyType> Properties => properties.Values;

        internal RestPropertyType[] SearchProperties => searchProperties;

        /// <summary>Gets a boolean indicating whether or not this complex type is hidden.</summary>
        public bool Hidden => ignore;

        /// <summary>Gets wheter or not changes to this type should be audited.</summary>
        public bool Auditing => auditing;

        /// <summary>Gets if this entity type is abstract</summary>
        public bool IsAbstract => type.IsAbstract;

        /// <summary>Creates a rest model object from a type.</summary>
        internal RestComplexType(RestModel model, Type nativeType, RestResourceAttribute resourceAttribute = null, string name = null) : base(model, nativeType)
        {
            // The attribute is read from the native type itself, not from its bases, and this
            // value is what the rest of the constructor uses.
            resourceAttribute = nativeType.GetCustomAttribute<RestResourceAttribute>(false);

            if (resourceAttribute?.Extends != null)
            {
                // The cast yields null when the extended type is not complex, so extends stays
                // null and the extension-list branch below may still apply.
                extends = Model.Get(resourceAttribute.Extends, true) as RestComplexType;
                // An extending type needs a constructor taking one argument of the extended type's
                // native type; InvokeConstructor later calls it with that entity.
                constructor = nativeType?.GetConstructor(BindingFlags.CreateInstance | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { extends?.NativeType }, null);
            }
            else
            {
                // Create and Load invoke this parameterless constructor with an empty argument
                // array; it is null when the type declares none.
                constructor = nativeType.GetConstructor(BindingFlags.CreateInstance | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { }, null);
            }

            if (extends == null && typeof(IRestExtendable).IsAssignableFrom(nativeType))
            {
                extensions = new List<RestComplexType>();
            }

            // An explicit name argument wins over the schema name derived from the type and
            // attribute.
            fullName = name ?? RestModel.GetSchemaTypeName(nativeType, resourceAttribute?.Name, null);
            ignore = resourceAttribute?.Ignore ?? false;
            auditing = resourceAttribute?.Auditing ?? true;
            openType = ImplementsOpenDictionary(nativeType);
            // The annotation value is the full name prefixed with '#', for example "#Shop.Order",
            // the same form Create and Load strip with TrimStart.
            typeAnnotation = new RestStringAnnotation("X-Type", "#" + fullName);
        }

        internal static bool ImplementsOpenDictionary(Type nativeType)
        {
            // GetInterfaces includes inherited interfaces, so a class deriving from
            // Dictionary<string, object> counts as open too.
            foreach (Type item in nativeType.GetInterfaces())
            {
                if (item == typeof(IDictionary<string, object>))
                {
                    return true;
                }
            }

            return false;
        }

        internal override void ApplyResourceAttribute(RestResourceAttribute resourceAttribute)
        {
            Type baseType = this.type.BaseType;

            // Attach base type.
            if (baseType != null)
            {
                // With inherit set to true, the base is linked when it or any of its ancestors
                // carries RestResourceAttribute.
                if (Attribute.GetCustomAttribute(baseType, typeof(RestResourceAttribute), true) is RestResourceAttribute)
                {
                    this.baseType = model.Get(baseType, true) as RestComplexType;
                }

                // Remove hidden type from inheritence chain.
                if (this.baseType?.Hidden == true)
                {
                    // Only one hidden level is skipped: the hidden type's own BaseType is used
                    // without checking whether it is hidden as well.
                    this.baseType = this.baseType.BaseType as RestComplexType;
                }
            }

            RestType type = this;
            do
            {
                // Collects this type's full name and each ancestor's through BaseType, so a Book
                // deriving from Item matches both "Book" and "Item" in MatchesTypeName.
                familiarTypes.Add(type.FullName);
                type = type.BaseType;
            }
            while (type != null);

            // Attach property types
            foreach (PropertyInfo propertyInfo in this.type.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance))
            {
                // Exclude indexers.
                if (propertyInfo.GetIndexParameters().Length == 0)
                {
                    // Attach properties with REST API attribute.
                    if (Attribute.GetCustomAttribute(propertyInfo, typeof(RestPropertyAttribute), true) is RestPropertyAttribute restPropertyAttr)
                    {
                        // The property table is case-insensitive, so if two declared properties
                        // map to names differing only by case, the first one seen is kept.
                        string name = RestPropertyType.GetPropertyName(propertyInfo, restPropertyAttr);
                        if (!properties.ContainsKey(name))
                        {
                            RestPropertyType propertyType = null;

                            if (this.baseType != null)
                            {
                                // GetBaseDefinition returns the first declaring method of a
                                // virtual override and the method itself otherwise, so the
                                // declaring types below differ only for overrides.
                                MethodInfo method = propertyInfo.GetGetMethod(true) ?? propertyInfo.GetSetMethod(true);
                                if (method?.GetBaseDefinition() is MethodInfo baseDefinition)
                                {
                                    // This property shadows a property in a base class, which we assume is intentional.
                                    // We only check either, since when serializing both would (and should) just result in the same values.
                                    if (!ReferenceEquals(baseDefinition.DeclaringType, method.DeclaringType))
                                    {
                                        // Check whether the annotation has been redefined. If so, generate a new property
                                        // This allows the property to be shadowed, but limits this feature to shadowing the
                                        // property that was left-over from taking on an accessor for an extension.
                                        if (this.baseType.TryGetProperty(name, true, out propertyType) && restPropertyAttr.Match(propertyType.Attribute))
                                        {
                                            // Intentional shadowing implies intentional skip
                                            continue;
                                        }
                                    }
                                }
                            }

                            // If the property is not intentionally shadowed, generate a new property
                            RestPropertyType result = RestPropertyType.CreateProperty(this, propertyInfo, restPropertyAttr, propertyType);

                            // CreateProperty can return null, in which case the property is left
                            // out of the table.
                            if (result != null)
                            {
                                properties.Add(result.Name, result);
                            }
                        }
                    }
                }
            }

            // Include properties from base class.
            if (this.baseType != null)
            {
                // Base properties are copied only where no declared property already uses the
                // name, so declarations on this type take precedence; the copies keep their own
                // Parent, which GetProperties(false) relies on.
                foreach (RestPropertyType propertyType in this.baseType.Properties)
                {
                    if (!properties.ContainsKey(propertyType.Name))
                    {
                        properties.Add(propertyType.Name, propertyType);
                    }
                }
            }

            // Runs after base properties are merged so inherited searchable properties are
            // included.
            OrderProperties();

            // Entity types skip this step here; other complex types register with the type they
            // extend.
            if (!(this is RestEntityType))
            {
                extends?.Extend(this);
            }

            // Each listed descendant is passed to model.Get and the result is discarded, so the
            // call matters only for its effect on the model.
            foreach (Type descendant in this.type.GetCustomAttribute<RestResourceDescendantsAttribute>(false)?.Types ?? System.Type.EmptyTypes)
            {
                model.Get(descendant, true);
            }
        }

        void OrderProperties()
        {
            // Rebuilt from the whole table on each call, so calling it again after Extend replaces
            // the previous array.
            List<RestPropertyType> searchable = new List<RestPropertyType>(properties.Count);
            foreach (KeyValuePair<string, RestPropertyType> property in properties)
            {
                if (property.Value.Searchable && (property.Value.Access & RestPropertyAccessFlags.Read) != 0)
                {
                    searchable.Add(property.Value);
                }
            }
            // Sorts by the numeric difference of the RestValueType values; List.Sort is not
            // stable, so properties of the same value type have no guaranteed relative order.
            searchable.Sort(((p1, p2) => p1.Type.Type - p2.Type.Type));
            searchProperties = searchable.ToArray();
        }

        /// <summary>Extend this complex type with another.</summary>
        /// <param name="extension">The complex type extension.</param>
        protected internal virtual void Extend(RestComplexType extension)
        {
            // Only types that extend nothing and implement IRestExtendable own an extension list.
            if (!HasExtensions)
            {
                throw new SystemException();
            }

            extensions.Add(extension);

            bool extended = false;
            // Attach properties from extension to this, unless overridden.
            foreach (RestPropertyType extensionProperty in extension.Properties)
            {
                RestPropertyType meta;

                RestNavigationPropertyType navigationProperty = extensionProperty as RestNavigationPropertyType;

                // If the extending property is a navigation extension, we need to create a new navigation-type.
                if (navigationProperty != null)
                {
                    // Navigation properties get a dedicated proxy type and all others a plain
                    // proxy, each built with this type as the owner argument.
                    meta = new NavigationPropertyProxy(this, navigationProperty);
                }
                else
                {
                    meta = new PropertyProxy(this, extensionProperty);
                }

                // Dictionary.Add throws if this type already has a property with that name,
                // compared case-insensitively, so extensions must not reuse existing names.
                properties.Add(extensionProperty.Name, meta);
                extended = true;
            }

            // Need to reorder if necessary
            if (extended)
            {
                // Reordering happens only when the extension contributed at least one property.
                OrderProperties();
            }
        }
        /// <summary>
        /// Returns null instead of false for unknown names and, like TryGetProperty, includes
        /// inherited and extension properties.
        /// </summary>
        internal RestPropertyType FindProperty(string name)
        {
            if (!properties.TryGetValue(name, out RestPropertyType type))
            {
                return null;
            }

            return type;
        }
        /// <summary>Returns all properties for this complex type.</summary>
        /// <param name="inherited">True if inherited properties should be included.</param>
        public IEnumerable<RestPropertyType> GetProperties(bool inherited)
        {
            // Yields in dictionary enumeration order, not in search order.
            if (inherited)
            {
                foreach (KeyValuePair<string, RestPropertyType> pair in properties)
                {
                    yield return pair.Value;
                }
            }
            else
            {
                foreach (KeyValuePair<string, RestPropertyType> pair in properties)
                {
                    // Inherited properties keep their base type as Parent, so only properties
                    // created for this type pass this test.
                    if (pair.Value.Parent == this)
                    {
                        yield return pair.Value;
                    }
                }
            }
        }

        /// <summary>Gets a named property from this complex type, including inherited properties.</summary>
        /// <param name="name">The name of the requested property.</param>
        public bool TryGetProperty(string name, out RestPropertyType type)
        {
            return properties.TryGetValue(name, out type);
        }

        /// <summary>Gets a named property from this complex type, including inherited properties.</summary>
        /// <param name="name">The name of the requested property.</param>
        /// <param name="inherited">True if inherited properties are allowed to be fetched.</param>
        public bool TryGetProperty(string name, bool inherited, out RestPropertyType type)
        {
            // When inherited is false and the property comes from a base, the result is false but
            // type is still assigned.
            return properties.TryGetValue(name, out type) && (inherited || type.Parent == this);
        }

        /// <summary>Converts an object of this type to a <see cref="RestMappedEntry"/>.</summary>
        /// <param name="resource">The complex resource.</param>
        public RestMappedEntry ToEntry(object resource)
        {
            // A null resource gives a null entry rather than an empty one.
            return resource != null
                ? new RestMappedEntry(this, resource)
                : null;
        }

        internal override RestType ResolveTarget(RestType type)
        {
            // Returns the requested type when it accepts this one, otherwise null.
            return type.IsAssignableFrom(this, true)
                ? type
                : null;
        }
        internal override bool MatchesTypeName(string fullName)
        {
            // TrimStart removes every leading '#', and the set uses the default case-sensitive
            // comparer, so "#Shop.Item" matches but "#shop.item" does not.
            return familiarTypes.Contains(fullName.TrimStart('#'));
        }
        internal object InvokeConstructor(object entity)
        {
            try
            {
                return constructor.Invoke(new object[] { entity });
            }
            catch (TargetInvocationException e)
            {
                // Transparent exceptions
                if (e.InnerException != null)
                {
                    // Rethrows the constructor's own exception with its original stack trace
                    // instead of the reflection wrapper.
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                else
                {
                    throw;
                }
                return null;
            }
        }

        /// <summary>Creates a complex type object from a REST model entry.</summary>
        /// <param name="input"></param>
        public override object Create(object input)
        {
            object instance = null;

            // Existing entities and null pass through unchanged; inputs that are neither entities
            // nor RestEntry values leave instance null and return null.
            if (input == null || input is IRestEntity)
            {
                return input;
            }
            else if (input is RestEntry complexEntry)
            {
                // A dictionary-typed resource is built directly from the entry, bypassing
                // constructors and property checks.
                if (type == typeof(Dictionary<string, object>))
                {
                    instance = complexEntry.ToObject();
                }
                else
                {
                    if (complexEntry.TryGetAnnotation("X-Type", out IRestAnnotation annotation) && annotation.Value != null)
                    {
                        string fullyQualifiedName = annotation.Value.ToString().TrimStart('#');

                        // Polymorphism.
                        if (FullName?.Equals(fullyQualifiedName, StringComparison.OrdinalIgnoreCase) == false)
                        {
                            // For example, with FullName "Shop.Item" and X-Type "#Shop.Book", the
                            // Book type is looked up and creates the object from the same input;
                            // "#shop.item" equals FullName ignoring case and causes no redirect.
                            RestType redirectType = model.GetByFullNameIgnoreCase(fullyQualifiedName);
                            if (redirectType != null)
                            {
                                if (!ReferenceEquals(this, redirectType))
                                {
                                    return redirectType.Create(input);
                                }
                            }
                        }
                    }

                    // Unlike Load, Create also requires the parameterless constructor to be
                    // public.
                    if (constructor == null || !constructor.IsPublic)
                    {
                        throw new RestBadRequestException("The type '{0}' is missing a public constructor, which REST is unable to determine.", FullName);
                    }

                    try
                    {
                        instance = constructor.Invoke(new object[] { });
                    }
                    catch (TargetInvocationException e)
                    {
                        // Transparent exceptions
                        if (e.InnerException != null)
                        {
                            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                        }
                        else
                        {
                            throw;
                        }
                    }

                    // Create mode enforces create access and, after the loop, the presence of
                    // every required creatable property.
                    PopulateFromEntry(null, instance, complexEntry, WriteMode.Create, null, false);
                }
            }

            return instance;
        }

        public override object Load(object context, string path, object input, bool extend)
        {
            object instance = null;

            // Client entities and null pass through unchanged.
            if (input == null || input is IRestClientEntity)
            {
                return input;
            }

            // This check runs before the input is inspected, so even dictionary-typed resources
            // need a constructor here.
            if (constructor == null)
            {
                throw new RestBadRequestException("The type '{0}' is missing a public constructor, which REST is unable to determine.", FullName);
            }

            Dictionary<string, object> complexDictionary = input as Dictionary<string, object>;
            if (complexDictionary != null)
            {
                // A raw dictionary is wrapped into a RestEntry first so it follows the same path
                // as entry input.
                input = model.CreateEntry(complexDictionary);
            }

            if (input is RestEntry complexEntry)
            {
                if (type == typeof(Dictionary<string, object>))
                {
                    instance = complexEntry.ToObject();
                }
                else
                {
                    // Polymorphism.
                    if (complexEntry.TryGetAnnotation("X-Type", out IRestAnnotation annotation) && annotation.Value != null)
                    {
                        string fullyQualifiedName = annotation.Value.ToString().TrimStart('#');

                        // Polymorphism.
                        if (FullName?.Equals(fullyQualifiedName, StringComparison.OrdinalIgnoreCase) == false)
                        {
                            RestType redirectType = model.GetByFullNameIgnoreCase(fullyQualifiedName);
                            if (redirectType != null)
                            {
                                if (!ReferenceEquals(this, redirectType))
                                {
                                    // The target type receives the same context, path and extend
                                    // flag, so nested paths are unaffected by the redirect.
                                    return redirectType.Load(context, path, input, extend);
                                }
                            }
                        }
                    }

                    try
                    {
                        instance = constructor.Invoke(new object[] { });
                    }
                    catch (TargetInvocationException e)
                    {
                        // Transparent exceptions
                        if (e.InnerException != null)
                        {
                            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                        }
                        else
                        {
                            throw;
                        }
                    }

                    // Load mode silently skips unreadable and unknown properties instead of
                    // rejecting them.
                    PopulateFromEntry(context, instance, complexEntry, WriteMode.Load, path, extend);
                }
            }

            return instance;
        }

        internal void PopulateFromEntry(object context, object instance, RestEntry entry, WriteMode type, string path = null, bool extend = false)
        {
            HashSet<string> applied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Extra values are stored in the instance as a dictionary only when the type is open;
            // otherwise indexed is null.
            IDictionary<string, object> indexed = (((OpenType ? instance : null) as IDictionary<string, object>));

            if (entry == null)
            {
                throw new RestBadRequestException("Expected a complex type.");
            }

            if (instance is IRestClientEntity loadEntity)
            {
                // If this is an existing resource, the rels may use an "id" property to make the link
                if (extend && entry.TryGetValue("id", out object id) && id != null)
                {
                    // For example, path "/orders/" or "/orders" with id 42 both become
                    // "/orders/42"; the id is URI-escaped, so "a b" becomes "a%20b".
                    if (path.EndsWith("/"))
                    {
                        path += Uri.EscapeDataString(id.ToString());
                    }
                    else
                    {
                        path = path + "/" + Uri.EscapeDataString(id.ToString());
                    }
                }

                // Trailing slashes are trimmed whether or not an id was appended.
                loadEntity.Path = path.TrimEnd('/');
                loadEntity.Context = context;
            }

            // Add all properties verbatim that does not exist in the type.
            foreach (RestProperty complexProperty in entry.Properties)
            {
                // Skip properties that start with @
                if (complexProperty.Name.Length > 0 && complexProperty.Name[0] == '@')
                {
                    // Names starting with '@' are skipped entirely, even for open types.
                    continue;
                }
                // The lookup is case-insensitive, so an input "NAME" matches a property named
                // "name".
                if (properties.TryGetValue(complexProperty.Name, out RestPropertyType subTypeMeta))
                {
                    // Can't try to sneak something past.
                    if (type == WriteMode.Create)
                    {
                        // Create mode throws for properties without the Create flag rather than
                        // ignoring them.
                        if ((subTypeMeta.Access & RestPropertyAccessFlags.Create) == 0)
                        {
                            throw new RestBadRequestException(string.Format("Not allowed to create a value to readonly property '{0}'.",
                                complexProperty.Name))
                            {
                                Target = complexProperty.Name,
                            };
                        }
                    }
                    else if (type == WriteMode.Modify)
                    {
                        if ((subTypeMeta.Access & RestPropertyAccessFlags.Modify) == 0)
                        {
                            throw new RestBadRequestException(string.Format("Not allowed to modify a value to readonly property '{0}'.",
                                complexProperty.Name))
                            {
                                Target = complexProperty.Name,
                            };
                        }
                    }
                    else if (type == WriteMode.Load)
                    {
                        // Should not load unreadable properties
                        if ((subTypeMeta.Access & RestPropertyAccessFlags.Read) == 0)
                        {
                            // Unreadable properties are skipped silently in Load mode and are not
                            // recorded as applied.
                            continue;
                        }
                    }

                    // Check for required or non-nullable properties
                    if (subTypeMeta.Required && subTypeMeta.Type.NativeType == typeof(string) && complexProperty.Value as string == string.Empty)
                        throw new RestBadRequestException("Missing required property value '" + complexProperty.Name + "'")
                            {
                                Target = complexProperty.Name
                            };

                    // These checks run before the try block, so their exceptions reach the caller
                    // without being wrapped.
                    if (!subTypeMeta.Nullable && complexProperty.Value == null)
                        throw new RestBadRequestException(string.Format("Cannot set the property value '{0}' to null", complexProperty.Name))
                        {
                            Target = complexProperty.Name
                        };

                    // Try to set the value translating the entry property into the correct native property value.
                    try
                    {
                        object value = complexProperty.Value;
                        if (type == WriteMode.Load)
                        {
                            // The nested path is the parent path plus "/" and the property name,
                            // and extend is true only for collections whose items are entities,
                            // which makes PopulateFromEntry append each item's id.
                            value = subTypeMeta.Type.Load(context, path + "/" + complexProperty.Name, value,
                                subTypeMeta.Type is RestCollectionType subCollectionType && subCollectionType.ItemType.Type == RestValueType.Entity);
                        }
                        else
                        {
                            value = subTypeMeta.Type.Create(value);
                        }
                        subTypeMeta.SetValue(instance, value);
                    }
                    catch (Exception e)
                    {
                        // Any failure in conversion or SetValue, including a bad-request exception
                        // from a nested type, is rewrapped with this property as the target.
                        throw new RestBadRequestException(string.Format("Inputs value of property '{0}' is not a valid value ({1})", complexProperty.Name, e.Message))
                        {
                            Target = complexProperty.Name
                        };
                    }

                    // Records the name for the required-property check that runs after the loop.
                    applied.Add(complexProperty.Name);
                }
                else if (indexed != null)
                {
                    indexed[complexProperty.Name] = complexProperty.Value;
                }
                else if (type != WriteMode.Load)
                {
                    // Unknown names are rejected in Create and Modify modes but ignored in Load
                    // mode when the type is not open.
                    throw new RestBadRequestException(string.Format("Input contains a complex property which is not supported by this type '{0}'", complexProperty.Name));
                }
            }

            // Check for missing required properties.
            if (type == WriteMode.Create)
            {
                // Only Create mode checks for missing values, and only for properties that are
                // both required and creatable; the applied set is case-insensitive like the input
                // lookup.
                foreach (RestPropertyType subTypeMeta in properties.Values)
                {
                    if (subTypeMeta.Required && (subTypeMeta.Access & RestPropertyAccessFlags.Create) != 0)
                    {
                        if (!applied.Contains(subTypeMeta.Name))
                        {
                            throw new RestBadRequestException(string.Format("Missing required property '{0}'.",
                                subTypeMeta.Name))
                            {
                                Target = subTypeMeta.Name,
                            };
                        }
                    }
                }
            }
        }
    }
}
