/*
 * Keeps a per-instance registry from CLR full type names to RestType descriptors, turns objects
 * into mapped entries through it, and writes the registry out as an EDMX schema document. The
 * registry starts with built-in simple types and a dictionary type, and grows as Get(Type) meets
 * new types, either on demand or through Load. Reads use the published dictionary without locking.
 * A miss takes a lock, adds to a private copy and publishes that copy by swapping one volatile
 * reference. Export walks whatever dictionary is published when it starts, and GetSchemaTypeName
 * derives flattened schema names from CLR types.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Galdezo.Rest.Model
{
    public sealed class RestModel
    {
        /// <summary>
        /// The published registry, read without a lock. Get replaces the whole reference instead of
        /// adding to it, so a reader holding the old dictionary keeps seeing a consistent set.
        /// </summary>
        private volatile Dictionary<string, RestType> typesByName;
        /// <summary>
        /// Working copy that exists only while the outermost Get on the lock-holding thread is
        /// building a descriptor. Nested Get calls made during that construction add to this same
        /// copy.
        /// </summary>
        private volatile Dictionary<string, RestType> syncTypesByName;
        /// <summary>
        /// Descriptor of Dictionary&lt;string, object&gt;, used by the CreateEntry overloads that
        /// take no type.
        /// </summary>
        private readonly RestType DictionaryType;
        private readonly object syncTypesLock = new object();

        public RestModel()
        {
            // Uses an ordinal comparer, so lookups are case-sensitive. Several CLR types share the
            // schema name String (char, Version, IPAddress, Uri), and both dictionary types share
            // Dictionary. The "Null" key maps to a null descriptor, so later loops over the values
            // must tolerate null.
            typesByName = new Dictionary<string, RestType>(System.StringComparer.Ordinal)
            {
                [typeof(string).FullName] = new RestSimpleType(this, typeof(string), "String"),
                [typeof(bool).FullName] = new RestSimpleType(this, typeof(bool), "Boolean"),
                [typeof(sbyte).FullName] = new RestSimpleType(this, typeof(sbyte), "Int8Signed"),
                [typeof(short).FullName] = new RestSimpleType(this, typeof(short), "Int16Signed"),
                [typeof(int).FullName] = new RestSimpleType(this, typeof(int), "Int32Signed"),
                [typeof(long).FullName] = new RestSimpleType(this, typeof(long), "Int64Signed"),
                [typeof(byte).FullName] = new RestSimpleType(this, typeof(byte), "Int8Unsigned"),
                [typeof(ushort).FullName] = new RestSimpleType(this, typeof(ushort), "Int16Unsigned"),
                [typeof(uint).FullName] = new RestSimpleType(this, typeof(uint), "Int32Unsigned"),
                [typeof(ulong).FullName] = new RestSimpleType(this, typeof(ulong), "Int64Unsigned"),
                [typeof(float).FullName] = new RestSimpleType(this, typeof(float), "Float32"),
                [typeof(double).FullName] = new RestSimpleType(this, typeof(double), "Float64"),
                [typeof(char).FullName] = new RestSimpleType(this, typeof(char), "String"),
                [typeof(System.Guid).FullName] = new RestSimpleType(this, typeof(System.Guid), "Guid"),
                [typeof(System.DateTime).FullName] = new RestSimpleType(this, typeof(System.DateTime), "DateTime"),
                [typeof(System.TimeSpan).FullName] = new RestSimpleType(this, typeof(System.TimeSpan), "TimeSpan"),
                [typeof(System.DateTimeOffset).FullName] = new RestSimpleType(this, typeof(System.DateTimeOffset), "DateTimeOffset"),
                [typeof(System.Version).FullName] = new RestSimpleType(this, typeof(System.Version), "String"),
                [typeof(System.Net.IPAddress).FullName] = new RestSimpleType(this, typeof(System.Net.IPAddress), "String"),
                [typeof(System.Uri).FullName] = new RestSimpleType(this, typeof(System.Uri), "String"),
                [typeof(byte[]).FullName] = new RestSimpleType(this, typeof(byte[]), "Binary"),
                [typeof(object).FullName] = new RestSimpleType(this, typeof(object), "Object"),
                [typeof(Dictionary<string, object>).FullName] = new RestComplexType(this, typeof(Dictionary<string, object>), null, "Dictionary"),
                [typeof(Dictionary<string, string>).FullName] = new RestComplexType(this, typeof(Dictionary<string, string>), null, "Dictionary"),
                ["Null"] = null
            };
            // The fast path finds this in the seeded dictionary, so the constructor never reaches
            // the locked build path.
            DictionaryType = Get(typeof(Dictionary<string, object>));
        }

        /// <summary>
        /// Seeds the built-in types through the parameterless constructor before scanning the
        /// assembly.
        /// </summary>
        public RestModel(Assembly assembly)
            : this()
        {
            Load(assembly);
        }

        // The server's built-in identities: its callers read them through a model instance (Database.Model.MODEL_...).
        public string MODEL_BLL_USER_SYSTEM => "System";
        public string MODEL_BLL_USER_ANONYMOUS => "Anonymous";
        public string MODEL_BLL_USER_IMPORT => "Import";
        public string MODEL_BLL_USER_STATUS => "Status";
        public string MODEL_BLL_CONTEXT_PREFIX => "Context\\";
        public string MODEL_XML_GROUP_EVERYONE => "Everyone";

        /// <summary>
        /// Null and objects that already are RestMappedEntry pass through unchanged. Anything else
        /// must resolve to a complex descriptor, which includes entity types. Simple, collection
        /// and unregistered runtime types get null from Get and cause the exception.
        /// </summary>
        public RestMappedEntry ToEntry(object resource)
        {
            if (resource == null || resource is RestMappedEntry)
                return (RestMappedEntry)resource;

            var resourceType = Get(resource.GetType()) as RestComplexType;

            if (resourceType == null)
                throw new System.InvalidOperationException($"Resource {resource} was not registered in an object model.");

            return resourceType.ToEntry(resource);
        }

        /// <summary>
        /// The descriptor for type serves as the expected outer type. If type is not complex, the
        /// outer type is null, and every converted entry gets a type annotation.
        /// </summary>
        public RestMappedEntry ToEntry(object resource, System.Type type)
        {
            return ToEntryAnnotated(resource, Get(type) as RestComplexType);
        }

        /// <summary>
        /// Converts like ToEntry, but adds the runtime type's annotation when the object's
        /// descriptor is not the expected one, for example a derived instance stored where a base
        /// type is declared. A reference comparison is enough because the registry keeps one
        /// descriptor per full name.
        /// </summary>
        internal RestMappedEntry ToEntryAnnotated(object resource, RestComplexType outerEntityType)
        {
            if (resource == null || resource is RestMappedEntry)
                return (RestMappedEntry)resource;

            var resourceType = Get(resource.GetType()) as RestComplexType;

            if (resourceType == null)
                throw new System.InvalidOperationException($"Resource {resource} was not registered in an object model.");

            var entry = resourceType.ToEntry(resource);

            if (resourceType != outerEntityType)
            {
                entry.Set(resourceType.TypeAnnotation);
            }

            return entry;
        }

        /// <summary>
        /// The untyped overloads build on the Dictionary descriptor. The typed ones resolve through
        /// Get, which can return null for unsupported types, and that null goes to RestCustomEntry
        /// as it is.
        /// </summary>
        public RestCustomEntry CreateEntry()
        {
            return new RestCustomEntry(DictionaryType);
        }

        public RestCustomEntry CreateEntry(System.Type type, IDictionary<string, object> entry)
        {
            return new RestCustomEntry(Get(type), entry);
        }

        public RestCustomEntry CreateEntry(IDictionary<string, object> entry)
        {
            return new RestCustomEntry(DictionaryType, entry);
        }

        public RestCustomEntry CreateEntry(System.Type type)
        {
            return new RestCustomEntry(Get(type));
        }

        /// <summary>
        /// Registers every type carrying RestResourceAttribute (inherited attributes count) ahead
        /// of first use. Types are sorted by their inheritance chain first, so a base type is built
        /// before the types derived from it. A type that fails to register is skipped.
        /// </summary>
        public void Load(Assembly assembly)
        {
            var resources = new List<TypeSortKey>(128);

            foreach (var type in assembly.GetTypes())
            {
                var attribute = type.GetCustomAttribute<RestResourceAttribute>(true);

                if (attribute == null)
                    continue;

                resources.Add(new TypeSortKey(type));
            }

            resources.Sort();

            foreach (var item in resources)
            {
                try
                {
                    Get(item.ResourceType, false);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive lookup after dropping one leading '#': "#Ns.Order" and "Ns.Order"
        /// find the same entry. Unknown names return null. The argument must not be null.
        /// </summary>
        public RestType Get(string type)
        {
            if (type.Length > 0 && type[0] == '#')
                type = type.Substring(1);

            RestType result;

            if (typesByName.TryGetValue(type, out result))
                return result;

            return null;
        }

        /// <summary>
        /// Linear scan that compares each descriptor's FullName, not the dictionary key, while
        /// ignoring case. The null "Null" entry is skipped through the null-conditional, and the
        /// first match in enumeration order wins.
        /// </summary>
        internal RestType GetByFullNameIgnoreCase(string name)
        {
            if (name.Length > 0 && name[0] == '#')
                name = name.Substring(1);

            foreach (var v in typesByName)
            {
                if (name.Equals(v.Value?.FullName, System.StringComparison.OrdinalIgnoreCase))
                    return v.Value;
            }
    
            return null;
        }

        /// <summary>
        /// Resolves or builds the descriptor for a CLR type, and returns null when the type is
        /// unsupported or building fails. A nullable value type such as int? resolves to int. Types
        /// with no FullName, such as open generic parameters, return null. Hits on the published
        /// dictionary return without locking.
        /// </summary>
        public RestType Get(System.Type type, bool logFails = true)
        {
            RestType ret = null;

            try
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Nullable<>))
                    type = System.Nullable.GetUnderlyingType(type);

                var fullName = type.FullName;

                if (fullName == null)
                    return null;

                if (typesByName.TryGetValue(fullName, out ret))
                    return ret;

                var isAnonymousType = type.FullName.StartsWith("<>f__AnonymousType");
                // The attribute is looked up with inheritance. Types whose name has the
                // anonymous-type prefix skip this lookup.
                var attribute = isAnonymousType ? null : type.GetCustomAttribute(typeof(RestResourceAttribute), true) as RestResourceAttribute;

                // The lock is reentrant. A descriptor constructor that calls Get on the same
                // thread comes back in here, finds syncTypesByName already set, and adds to the
                // same working copy.
                lock (syncTypesLock)
                {
                    // True only for the outermost call, which owns the working copy and alone may
                    // publish it.
                    var needsCreate = (syncTypesByName == null);

                    // A nested call searches the working copy so it sees descriptors still being
                    // built. The outermost call searches the published dictionary again, because
                    // another thread may have published the type while this one waited.
                    if ((syncTypesByName ?? typesByName).TryGetValue(fullName, out ret))
                        return ret;

                    var needsCommit = needsCreate;

                    if (needsCreate)
                    {
                        syncTypesByName = new Dictionary<string, RestType>(typesByName, System.StringComparer.Ordinal);
                    }

                    try
                    {
                        // Types without an attribute become collections if they are arrays,
                        // implement IEnumerator, or are IEnumerable<T> itself. For example, int[]
                        // and IEnumerable<int> qualify, but List<int> matches none of these tests,
                        // reaches the class branch below and yields null.
                        if (attribute == null && (type.IsArray || type.GetInterface("IEnumerator") != null
                            || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IEnumerable<>))))
                        {
                            ret = new RestCollectionType(this, type, null);
                        }
                        else
                        {
                            if (attribute != null)
                            {
                                // Auto chooses by the interfaces the type implements. The order of
                                // checks decides when a type implements several: entity first,
                                // then entity collection, then entity set, otherwise complex.
                                if (attribute.Type == RestResourceType.Auto)
                                {
                                    if (typeof(IRestEntity).IsAssignableFrom(type))
                                    {
                                        ret = new RestEntityType(this, type, attribute);
                                    }
                                    else if (typeof(IRestEntityCollection).IsAssignableFrom(type))
                                    {
                                        ret = new RestEntityCollectionType(this, type, attribute);
                                    }
                                    else if (typeof(IRestEntitySet).IsAssignableFrom(type))
                                    {
                                        ret = new RestEntitySetType(this, type, attribute);
                                    }
                                    else
                                    {
                                        ret = new RestComplexType(this, type, attribute);
                                    }
                                }
                                else if (attribute.Type == RestResourceType.Entity)
                                {
                                    ret = new RestEntityType(this, type, attribute);
                                }
                                else if (attribute.Type == RestResourceType.Complex)
                                {
                                    ret = new RestComplexType(this, type, attribute);
                                }
                            }
                            else if (isAnonymousType)
                            {
                                // Only enums are registered on this path. Other types return null,
                                // and the finally block does not publish.
                                if (type.IsEnum)
                                {
                                    ret = new RestEnumType(this, type, null);
                                }
                                else
                                {
                                    needsCommit = false;
                                    return null;
                                }
                            }
                            else
                            {
                                // A type without an attribute becomes an enum or, if it is a
                                // struct, a complex type. A class returns null and is not cached,
                                // so the next call repeats this work.
                                if (type.IsEnum)
                                {
                                    ret = new RestEnumType(this, type, null);
                                }
                                else if(type.IsValueType)
                                {
                                    ret = new RestComplexType(this, type, null);
                                }
                                else
                                {
                                    needsCommit = false;
                                    return null;
                                }
                            }

                            // A nested call made while ret was being constructed may already have
                            // registered this name. That earlier descriptor is returned, ret is
                            // dropped and nothing is published.
                            if (syncTypesByName.TryGetValue(fullName, out RestType other))
                            {
                                needsCommit = false;
                                return other;
                            }

                            // The descriptor is added before ApplyResourceAttribute, so any Get
                            // for the same name made while the attribute is applied finds it
                            // instead of building a second one.
                            syncTypesByName.Add(fullName, ret);
                            ret.ApplyResourceAttribute(attribute);
                        }
                    }
                    catch
                    {
                        // On failure nothing is published. The rethrown exception reaches the
                        // outer catch, which turns it into a null result.
                        needsCommit = false;
                        throw;
                    }
                    finally
                    {
                        // The outermost call publishes with one reference write. Readers then see
                        // either the old dictionary or the new one complete with every descriptor
                        // added by nested calls.
                        if (needsCommit)
                        {
                            typesByName = syncTypesByName;
                        }

                        if (needsCreate)
                        {
                            // Clears the working copy so the next outermost call starts from a
                            // fresh copy of the published dictionary.
                            syncTypesByName = null;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                // Every failure, including exceptions from descriptor constructors, becomes null
                // here. Callers such as ToEntry report a null result as an error.
                return null;
            }

            return ret;
        }

        public RestType Get(object resource, bool logFails = true)
        {
            // A null resource resolves to the seeded Object descriptor.
            return Get(resource != null ? resource.GetType() : typeof(object), logFails);
        }

        /// <summary>
        /// Writes one EnumType element with a Member child per member. IsFlags="True" is added only
        /// when the enum carries FlagsAttribute directly.
        /// </summary>
        static void ExportEnum(XmlWriter Writer, RestEnumType type)
        {
            Writer.WriteStartElement("EnumType");
            Writer.WriteAttributeString("Name", type.Name);

            if (type.NativeType.IsDefined(typeof(System.FlagsAttribute), false))
            {
                Writer.WriteAttributeString("IsFlags", true.ToString());
            }

            foreach (var member in type.Members)
            {
                Writer.WriteStartElement("Member");
                Writer.WriteAttributeString("Name", member.Name);
                Writer.WriteAttributeString("Value", member.Value.ToString());
                Writer.WriteEndElement();
            }

            Writer.WriteEndElement();
        }

        /// <summary>
        /// Writes an EntityType or ComplexType element. It holds the key list (for entities with at
        /// least one key) and a Property or NavigationProperty child for each property that does
        /// not override another. BaseType refers to the base descriptor by full name.
        /// </summary>
        static void ExportComplex(XmlWriter Writer, RestComplexType type)
        {
            Writer.WriteStartElement((type is RestEntityType) ? "EntityType" : "ComplexType");
            Writer.WriteAttributeString("Name", type.Name);

            if(type.BaseType != null)
                Writer.WriteAttributeString("BaseType", type.BaseType.FullName);

            if (type.OpenType)
                Writer.WriteAttributeString("IsOpenType", true.ToString());

            if (type.IsAbstract)
                Writer.WriteAttributeString("IsAbstract", type.IsAbstract.ToString());

            if (typeof(IRestStreamProvider).IsAssignableFrom(type.NativeType))
                Writer.WriteAttributeString("IsStreamProvider", true.ToString());

            var entityType = type as RestEntityType;

            if (entityType != null)
            {
                var keys = entityType.EnumerateKeys(false).ToList();

                if (keys.Count > 0)
                {
                    Writer.WriteStartElement("Key");

                    foreach (var key in keys)
                    {
                        Writer.WriteStartElement("PropertyRef");
                        Writer.WriteAttributeString("Name", key.Name);
                        {
                            // The alias is written only when it has visible characters.
                            if (!string.IsNullOrWhiteSpace(key.Alias))
                                Writer.WriteAttributeString("Alias", key.Alias);
                        }
                        Writer.WriteEndElement();
                    }

                    Writer.WriteEndElement();
                }
            }

            foreach (var property in type.GetProperties(false))
            {
                // Overriding properties are left out because they have no entry of their own here.
                if (property.Overrides != null)
                    continue;

                if (property is RestNavigationPropertyType)
                {
                    Writer.WriteStartElement("NavigationProperty");
                    Writer.WriteAttributeString("Name", property.Name);
                    Writer.WriteAttributeString("Type", property.Type.FullName);

                    // For navigation properties only the non-default Nullable="False" is written.
                    if(!property.Nullable)
                        Writer.WriteAttributeString("Nullable", property.Nullable.ToString());

                    if(property.Type is RestEntitySetType)
                        Writer.WriteAttributeString("IsCollection", "True");

                    string rights;

                    // Read plus Create or Modify gives ReadWrite, Read alone gives ReadOnly,
                    // Create or Modify without Read gives WriteOnly, and no flags give None. For
                    // example, Read|Create yields "Access.ReadWrite".
                    if (property.Access.HasFlag(RestPropertyAccessFlags.Read))
                    {
                        rights = (property.Access.HasFlag(RestPropertyAccessFlags.Create) || property.Access.HasFlag(RestPropertyAccessFlags.Modify) ? "ReadWrite" : "ReadOnly");
                    }
                    else
                    {
                        rights = (property.Access.HasFlag(RestPropertyAccessFlags.Create) || property.Access.HasFlag(RestPropertyAccessFlags.Modify) ? "WriteOnly" : "None");
                    }

                    Writer.WriteStartElement("Annotation");
                    Writer.WriteAttributeString("Term", "Readable");
                    Writer.WriteAttributeString("String", "Access." + rights);
                    Writer.WriteEndElement();

                    // Create without Modify means a value can be set only when creating.
                    // Read|Create therefore produces both Access.ReadWrite and this Immutable
                    // annotation.
                    if(!property.Access.HasFlag(RestPropertyAccessFlags.Modify) && property.Access.HasFlag(RestPropertyAccessFlags.Create))
                    {
                        Writer.WriteStartElement("Annotation");
                        Writer.WriteAttributeString("Term", "Immutable");
                        Writer.WriteAttributeString("yesno", "True");
                        Writer.WriteEndElement();
                    }

                    Writer.WriteEndElement();
                }
                else
                {
                    Writer.WriteStartElement("Property");
                    Writer.WriteAttributeString("Name", property.Name);
                    Writer.WriteAttributeString("Type", property.Type.FullName);

                    // Enums and simple types other than byte[] are treated as non-null by default,
                    // so only Nullable="True" is written. All other types, byte[] included, are
                    // treated as nullable by default, so only Nullable="False" is written. A
                    // nullable int property gets Nullable="True", and a required byte[] property
                    // gets Nullable="False".
                    if (property.Type is RestEnumType || (property.Type is RestSimpleType && !property.Type.FullName.Equals("System.Byte[]", System.StringComparison.OrdinalIgnoreCase)))
                    {
                        if (property.Nullable)
                            Writer.WriteAttributeString("Nullable", property.Nullable.ToString());
                    }
                    else if (!property.Nullable)
                        Writer.WriteAttributeString("Nullable", property.Nullable.ToString());
                    
                    // Same access mapping as for navigation properties.
                    string rights;

                    if (property.Access.HasFlag(RestPropertyAccessFlags.Read))
                    {
                        rights = (property.Access.HasFlag(RestPropertyAccessFlags.Create) || property.Access.HasFlag(RestPropertyAccessFlags.Modify) ? "ReadWrite" : "ReadOnly");
                    }
                    else
                    {
                        rights = (property.Access.HasFlag(RestPropertyAccessFlags.Create) || property.Access.HasFlag(RestPropertyAccessFlags.Modify) ? "WriteOnly" : "None");
                    }

                    Writer.WriteStartElement("Annotation");
                    Writer.WriteAttributeString("Term", "Readable");
                    Writer.WriteAttributeString("String", "Access." + rights);
                    Writer.WriteEndElement();

                    if (!property.Access.HasFlag(RestPropertyAccessFlags.Modify) && property.Access.HasFlag(RestPropertyAccessFlags.Create))
                    {
                        Writer.WriteStartElement("Annotation");
                        Writer.WriteAttributeString("Term", "Immutable");
                        Writer.WriteAttributeString("yesno", "True");
                        Writer.WriteEndElement();
                    }

                    // Only plain properties can carry the Searchable annotation.
                    if (property.Searchable)
                    {
                        Writer.WriteStartElement("Annotation");
                        Writer.WriteAttributeString("Term", "Searchable");
                        Writer.WriteAttributeString("yesno", "True");
                        Writer.WriteEndElement();
                    }

                    Writer.WriteEndElement();
                }
            }

            Writer.WriteEndElement();
        }

        /// <summary>
        /// Writes a FunctionImport or ActionImport element. A non-null parentType makes it bindable
        /// and adds a leading "_entity" parameter of that type. Parameters without a converter are
        /// omitted, and optional ones get an Optional annotation.
        /// </summary>
        static void ExportOperation(XmlWriter Writer, RestOperationType operation, string parentType)
        {
            Writer.WriteStartElement(operation.Kind == RestOperationKind.Function ? "FunctionImport" : "ActionImport");
            Writer.WriteAttributeString("Name", operation.Name);
            Writer.WriteAttributeString("IsBindable", parentType != null ? "True" : "False");
            
            if (parentType != null)
            {
                Writer.WriteStartElement("Parameter");
                Writer.WriteAttributeString("Name", "_entity");
                Writer.WriteAttributeString("Type", parentType);
                Writer.WriteEndElement();
            }

            foreach (var parameter in operation.Parameters)
            {
                if (parameter.Converter == null)
                    continue;

                Writer.WriteStartElement("Parameter");
                Writer.WriteAttributeString("Name", parameter.ParameterName);
                Writer.WriteAttributeString("Type", parameter.Converter.FullName);

                if (!parameter.IsRequired)
                {
                    Writer.WriteStartElement("Annotation");
                    Writer.WriteAttributeString("Term", "Optional");
                    Writer.WriteEndElement();
                }

                Writer.WriteEndElement();
            }

            // Operations without a result type get no ReturnType element.
            if (operation.Type != null)
            {
                Writer.WriteStartElement("ReturnType");

                // A raw-format result whose type provides a stream is advertised as System.Stream
                // rather than by its own name.
                if (operation.Format == RestOutputFormat.Raw && typeof(IRestStreamProvider).IsAssignableFrom(operation.Type.NativeType))
                {
                    Writer.WriteAttributeString("Type", "System.Stream");
                }
                else
                {
                    Writer.WriteAttributeString("Type", operation.Type.FullName);
                }

                Writer.WriteEndElement();
            }

            Writer.WriteEndElement();
        }

        /// <summary>
        /// Gathers enums, complex or entity types and collection types from the published
        /// dictionary, skipping null entries, non-enum simple types and types without a namespace.
        /// It then writes one Schema per namespace. Within a schema come enums, then each complex
        /// type followed by its bound operations, then the operations of entity sets and entity
        /// collections.
        /// </summary>
        public void Export(Stream output)
        {
            HashSet<string> namespaces = new HashSet<string>();
            List<RestEnumType> enums = new List<RestEnumType>();
            List<RestComplexType> complex = new List<RestComplexType>();
            List<RestCollectionType> collections = new List<RestCollectionType>();

            foreach (var type in typesByName.Values)
            {
                if (type == null || (type is RestSimpleType && !(type is RestEnumType)))
                    continue;

                if (string.IsNullOrEmpty(type.Namespace))
                    continue;

                namespaces.Add(type.Namespace);

                if (type is RestEnumType)
                    enums.Add(type as RestEnumType);
                else if (type is RestComplexType)
                    complex.Add(type as RestComplexType);
                else if (type is RestCollectionType)
                    collections.Add(type as RestCollectionType);
            }

            var settings = new XmlWriterSettings { Encoding = Encoding.UTF8 };

            using (var writer = XmlWriter.Create(output, settings))
            {
                writer.WriteStartDocument();
                // The DataServices element below uses the prefix "Edmx" with a null namespace, so
                // it resolves to the edmx namespace declared here.
                writer.WriteStartElement("Edmx", "Edmx", "http://docs.oasis-open.org/odata/ns/edmx");
                writer.WriteAttributeString("Version", "4.0");
                writer.WriteStartElement("Edmx", "DataServices", null);

                foreach (var ns in namespaces)
                {
                    // Schema elements use the edm namespace as the default namespace.
                    writer.WriteStartElement(null, "Schema", "http://docs.oasis-open.org/odata/ns/edm");
                    writer.WriteAttributeString("Namespace", ns);

                    foreach (var type in enums)
                    {
                        if (type.Namespace.Equals(ns, System.StringComparison.OrdinalIgnoreCase))
                            ExportEnum(writer, type);
                    }

                    foreach (var type in complex)
                    {
                        // Both seeded dictionary descriptors carry the name Dictionary. Skipping
                        // the Dictionary<string,string> one leaves a single Dictionary definition.
                        if (type.Hidden || !type.Namespace.Equals(ns, System.StringComparison.OrdinalIgnoreCase) || type.NativeType == typeof(Dictionary<string,string>))
                            continue;

                        ExportComplex(writer, type);

                        var entity = type as RestEntityType;

                        if(entity != null)
                            foreach(var operation in entity.EnumerateOperations(false))
                                ExportOperation(writer, operation, type.FullName);
                    }

                    // Collection types write no type element of their own. Only entity sets and
                    // entity collections add their bound operations.
                    foreach (var type in collections)
                    {
                        if (!type.Namespace.Equals(ns, System.StringComparison.OrdinalIgnoreCase))
                            continue;

                        var entitySet = type as RestEntitySetType;

                        if (entitySet != null)
                            foreach (var operation in entitySet.EnumerateOperations(false))
                                ExportOperation(writer, operation, type.FullName);

                        var entityCollection = type as RestEntityCollectionType;

                        if(entityCollection != null)
                            foreach (var operation in entityCollection.EnumerateOperations(false))
                                ExportOperation(writer, operation, type.FullName);
                    }

                    writer.WriteEndElement();
                }

                // Closes DataServices and then the Edmx root.
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        /// <summary>
        /// Sort key that orders types root first along their base chain. For B : A, the key is
        /// "System.Object@A@B@", and A's key "System.Object@A@" is a prefix of it, so A sorts
        /// before B.
        /// </summary>
        class TypeSortKey : System.IComparable<TypeSortKey>
        {
            private readonly System.Type type;
            readonly string name = string.Empty;

            internal string SimpleName { get { return type.Name; } }
            internal string SortKey { get { return name; } }
            internal System.Type ResourceType { get { return type; } }

            internal TypeSortKey(System.Type type)
            {
                this.type = type;

                var _type = type;

                do
                {
                    // Each step prepends the next base type's name, so after the loop the key
                    // reads from System.Object down to the type itself.
                    name = _type.FullName + "@" + name;
                    _type = _type.BaseType;
                }
                while (_type != null);
            }

            public int CompareTo(TypeSortKey rhs)
            {
                // Uses a culture-sensitive comparison. A key that is a prefix of another sorts
                // first, which puts bases before derived types. Types from unrelated chains are
                // ordered by their root-first names.
                return string.Compare(name, rhs.name);
            }
        }

        /// <summary>
        /// Maps a CLR type to a schema name. Primitives and a few common types use their short
        /// name, such as Int32. Arrays and IEnumerable&lt;T&gt; become the element name plus "[]".
        /// Other types use their full name, with '+' turned into '_', a given namespace prefix
        /// removed and generic arguments encoded after the base name.
        /// </summary>
        internal static string GetSchemaTypeName(System.Type type, string name = null, string resourceNamespace = null)
        {
            if (type.IsPrimitive || type == typeof(string)
                || type == typeof(System.Guid) || type == typeof(System.DateTime) || type == typeof(System.TimeSpan)
                || type == typeof(System.Version) || type == typeof(System.Net.IPAddress) || type == typeof(System.Uri))
            {
                return type.Name;
            }

            if (type.IsArray)
                return GetSchemaTypeName(type.GetElementType(), null, resourceNamespace) + "[]";

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IEnumerable<>))
            {
                return GetSchemaTypeName(type.GetGenericArguments()[0], null, resourceNamespace) + "[]";
            }

            // Scanning stops as soon as IDictionary<,> is met. Whether an IEnumerable<T> interface
            // is seen before that depends on the order GetInterfaces returns them.
            foreach (var intf in type.GetInterfaces())
            {
                if (intf.IsGenericType && intf.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IDictionary<,>))
                    break;

                if (intf.IsGenericType && intf.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IEnumerable<>))
                {
                    return GetSchemaTypeName(intf.GetGenericArguments()[0], null, resourceNamespace) + "[]";
                }
            }

            string schemaName;
            
            if (string.IsNullOrEmpty(name))
            {
                if(string.IsNullOrWhiteSpace(type.FullName))
                {
                    schemaName = type.Name;
                }
                else
                {
                    // A nested type such as "Ns.Outer+Inner" becomes "Ns.Outer_Inner".
                    schemaName = type.FullName.Replace('+', '_');
                }

                // This is a plain prefix match. With resourceNamespace "Ns.", "Ns.Order" becomes
                // "Order".
                if (resourceNamespace != null && schemaName.StartsWith(resourceNamespace))
                    schemaName = schemaName.Substring(resourceNamespace.Length);

                if (!type.IsGenericType)
                    return schemaName;

                // Cutting at the backtick also removes the argument list that FullName adds for
                // closed generics, so "Ns.Page`1[[...]]" becomes "Ns.Page".
                int tick = schemaName.IndexOf('`');

                if (tick == -1)
                    return schemaName;

                schemaName = schemaName.Substring(0, tick);
            }
            else
            {
                schemaName = name;
            }

            // Without a namespace, it is taken from the name up to and including its last dot, so
            // generic arguments from the same namespace are shortened. "Ns.Page" gives "Ns.".
            if (resourceNamespace == null)
            {
                int index = schemaName.LastIndexOf('.');

                if (index != -1)
                    resourceNamespace = schemaName.Substring(0, index + 1);
            }

            System.Type[] genericArguments = type.GetGenericArguments();

            if(genericArguments.Length > 0)
            {
                // Adds the argument count, then "<" and each argument's name with dots turned into
                // underscores. No closing bracket is added. Ns.Page<Ns.Order> gives
                // "Ns.Page{1}<Order", and Ns.Page<int> gives "Ns.Page{1}<Int32".
                schemaName = schemaName + "{" + genericArguments.Length + "}";

                foreach (System.Type arg in genericArguments)
                {
                    schemaName = schemaName + "<" + GetSchemaTypeName(arg, null, resourceNamespace).Replace('.', '_');
                }
            }

            return schemaName;
        }
    }
}
