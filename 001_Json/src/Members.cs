/*
 * Builds and caches per-type serialization metadata: which fields and properties take part, how
 * each is read and written, how an instance is created, and how derived types map to discriminator
 * names. TypeContractCache.GetOrCreate keys contracts by type full name plus contract key and
 * builds a TypeContract on a miss. The TypeContract constructor runs Initialize, which registers
 * JsonDerivedTypeAttribute entries, then wraps each included field or property in a FieldMember or
 * PropertyMember whose compiled delegates do the actual access. MemberBase holds the resolved JSON
 * name, the attribute settings and the default value used by IsDefaultValue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using Galdezo.Json;

internal sealed class TypeContract
{
    private readonly Type type;
    /// <summary>
    /// Holds every included member, fields before properties; readableMembers and writableMembers
    /// are filtered once here so GetDirectionalMembers does no work per call.
    /// </summary>
    private MemberBase[] members;
    private MemberBase[] readableMembers;
    private MemberBase[] writableMembers;
    /// <summary>
    /// Both lookup dictionaries are created together on the first accepted derived attribute, so a
    /// null entriesByType means neither exists; GetTypeByName tests entriesByType even though it
    /// then reads entriesByName.
    /// </summary>
    private Dictionary<string, DerivedTypeEntry> entriesByName;
    private Dictionary<Type, DerivedTypeEntry> entriesByType;
    internal bool hasDerivedAny;
    internal string typeName;
    private CreatorDelegate creator;
    /// <summary>
    /// Set by the last custom-marked field or property whose type is assignable to
    /// IDictionary&lt;string, object&gt;; properties are scanned after fields, so a matching
    /// property replaces a matching field.
    /// </summary>
    private MemberBase extensionData;
    internal MemberBase ExtensionData { get { return extensionData; } private set { extensionData = value; } }
    internal TypeContract(Type type, JsonObjectContract contract)
    {
        this.type = type;
        // Non-public instance members are scanned too; whether each one is included is decided per
        // member in Initialize.
        Initialize(type, contract, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    }
    private delegate object CreatorDelegate();
    /// <summary>
    /// Chosen as the creator for abstract types and for types with no usable parameterless
    /// constructor under the default CallConstructor, so every CreateInstance call on them throws.
    /// </summary>
    private static object ThrowMissingMethod()
    {
        throw new MissingMethodException();
    }
    private object CreateUninitialized()
    {
        // GetUninitializedObject runs no constructor and no field initializer, so every field
        // starts as zero or null.
        return FormatterServices.GetUninitializedObject(type);
    }
    void Initialize(Type type, JsonObjectContract contract, BindingFlags flags)
    {
        // A JsonObjectAttribute, inherited ones included, supplies the settings for members that
        // carry no attribute of their own; otherwise the contract-wide propertyAttribute does.
        var objectAttribute = type.GetCustomAttribute<JsonObjectAttribute>(true);
        var defaults = objectAttribute != null ? objectAttribute.PropertyDefaults : contract.propertyAttribute;
        // Read with inherit set to false, so only attributes placed on this exact type are
        // registered.
        foreach (var derivedAttribute in type.GetCustomAttributes<JsonDerivedTypeAttribute>(false))
        {
            if (derivedAttribute.DerivedType == null || type.IsAssignableFrom(derivedAttribute.DerivedType))
            {
                var entry = new DerivedTypeEntry(derivedAttribute);
                if (entriesByType == null)
                {
                    entriesByType = new Dictionary<Type, DerivedTypeEntry>(1);
                    entriesByName = new Dictionary<string, DerivedTypeEntry>(1);
                }
                // The first attribute using a discriminator keeps it; a later attribute with the
                // same name is not reachable by name through that discriminator.
                if (!entriesByName.ContainsKey(entry.Discriminator))
                {
                    entriesByName[entry.Discriminator] = entry;
                }
                // Only the first attribute for a given type decides GetNameByType and adds the
                // full-type-name alias. For example, with Circle listed as "c" and then "round",
                // the type maps to "c", "c" and "Circle, Asm" resolve to Circle, and "round"
                // resolves too because it was added above.
                if (!entriesByType.ContainsKey(entry.DerivedType))
                {
                    entriesByType[entry.DerivedType] = entry;
                    if (!entriesByName.ContainsKey(entry.FullTypeName))
                    {
                        entriesByName[entry.FullTypeName] = entry;
                    }
                }
            }
        }
        // Unlike the derived-type list, this marker is also found when inherited from a base type.
        hasDerivedAny = type.GetCustomAttribute<JsonDerivedAnyAttribute>(true) != null;
        typeName = DerivedTypeEntry.FormatFullTypeName(type);
        var memberList = new List<MemberBase>(4);
        foreach (var field in type.GetFields(flags))
        {
            var propertyAttribute = field.GetCustomAttribute<JsonPropertyAttribute>(true);
            // A custom-marked member is never added to memberList, even when its type is not a
            // string-keyed dictionary and so does not become ExtensionData.
            if (propertyAttribute != null && propertyAttribute.useCustom)
            {
                if (typeof(IDictionary<string, object>).IsAssignableFrom(field.FieldType))
                {
                    ExtensionData = new FieldMember(contract, field, propertyAttribute);
                }
            }
            else if (field.IsPublic || propertyAttribute != null)
            {
                // A member's own attribute replaces the defaults entirely rather than merging with
                // them. Under OptIn the defaults carry IgnoreCondition.Always, so public fields
                // without an attribute are dropped.
                var effective = propertyAttribute ?? defaults;
                if (effective.ignoreCondition != IgnoreCondition.Always)
                {
                    memberList.Add(new FieldMember(contract, field, effective));
                }
            }
        }
        foreach (var property in type.GetProperties(flags))
        {
            // Indexers are skipped because they cannot be read without arguments.
            if (property.GetIndexParameters().Length == 0)
            {
                var propertyAttribute = property.GetCustomAttribute<JsonPropertyAttribute>(true);
                if (propertyAttribute != null && propertyAttribute.useCustom)
                {
                    if (typeof(IDictionary<string, object>).IsAssignableFrom(property.PropertyType))
                    {
                        ExtensionData = new PropertyMember(contract, property, propertyAttribute);
                    }
                }
                else if (property.GetGetMethod(true) == null || property.GetGetMethod(true).IsPublic || propertyAttribute != null)
                {
                    // Reached when the property has no getter, a public getter, or its own
                    // attribute, so a property with a non-public getter and no attribute is left
                    // out.
                    var effective = propertyAttribute ?? defaults;
                    if (effective.ignoreCondition != IgnoreCondition.Always)
                    {
                        memberList.Add(new PropertyMember(contract, property, effective));
                    }
                }
            }
        }
        members = memberList.ToArray();
        var readable = new List<MemberBase>(members.Length);
        var writable = new List<MemberBase>(members.Length);
        foreach (var member in members)
        {
            if (member.CanRead)
            {
                readable.Add(member);
            }
            if (member.CanWrite)
            {
                writable.Add(member);
            }
        }
        readableMembers = readable.ToArray();
        writableMembers = writable.ToArray();
        // Creator selection order: abstract, value type, CallConstructor.Never, parameterless
        // constructor, then fallback. The first match wins.
        if (type.IsAbstract)
        {
            creator = ThrowMissingMethod;
            return;
        }
        if (type.IsValueType)
        {
            // For a value type, Activator.CreateInstance returns a boxed zero-initialized
            // instance.
            creator = () => Activator.CreateInstance(type);
            return;
        }
        // Never takes precedence over an existing constructor: instances are created without
        // running one.
        if (contract.callConstructor == CallConstructor.Never)
        {
            creator = CreateUninitialized;
            return;
        }
        // BindingFlags.Default adds nothing, so non-public constructors are considered only when
        // usePrivateConstructor is set; Type.EmptyTypes selects the parameterless overload.
        if (type.GetConstructor(BindingFlags.CreateInstance | BindingFlags.Public | BindingFlags.Instance | (contract.usePrivateConstructor ? BindingFlags.NonPublic : BindingFlags.Default), null, Type.EmptyTypes, null) != null)
        {
            // The new-expression is compiled once here, so each CreateInstance is a plain delegate
            // call.
            var expression = Expression.New(type);
            creator = Expression.Lambda<CreatorDelegate>(expression).Compile();
            return;
        }
        // Reached only when no parameterless constructor was found: any non-default
        // CallConstructor value falls back to an uninitialized object, while the default value
        // throws.
        creator = contract.callConstructor != default(CallConstructor) ? new CreatorDelegate(CreateUninitialized) : ThrowMissingMethod;
    }
    internal object CreateInstance()
    {
        return creator();
    }
    internal IEnumerable<MemberBase> GetMembers()
    {
        return members;
    }
    internal IEnumerable<MemberBase> GetDirectionalMembers(JsonDirection direction)
    {
        // Serializing reads values from members, so it needs the readable list; any other
        // direction assigns them and gets the writable list.
        return (direction == JsonDirection.Serialize ? readableMembers : writableMembers);
    }
    /// <summary>
    /// Accepts either a discriminator or a full-type-name alias, and returns null when the type has
    /// no derived entries or the name is unknown.
    /// </summary>
    internal Type GetTypeByName(string name)
    {
        DerivedTypeEntry entry;
        if (entriesByType == null || !entriesByName.TryGetValue(name, out entry))
        {
            return null;
        }
        return entry.DerivedType;
    }
    internal string GetNameByType(Type derivedType)
    {
        DerivedTypeEntry entry;
        if (entriesByType == null || !entriesByType.TryGetValue(derivedType, out entry))
        {
            return null;
        }
        return entry.Discriminator;
    }
}
internal sealed class DerivedTypeEntry
{
    private readonly Type derivedType;
    private readonly string discriminator;
    private readonly string fullTypeName;
    internal Type DerivedType { get { return derivedType; } }
    internal string Discriminator { get { return discriminator; } }
    internal string FullTypeName { get { return fullTypeName; } }
    internal DerivedTypeEntry(JsonDerivedTypeAttribute attribute)
    {
        derivedType = attribute.DerivedType;
        discriminator = GetDiscriminator(attribute);
        fullTypeName = FormatFullTypeName(attribute.DerivedType);
    }
    /// <summary>
    /// Uses the assembly's simple name, so Shapes.Circle in assembly Geo gives "Shapes.Circle,
    /// Geo".
    /// </summary>
    internal static string FormatFullTypeName(Type type)
    {
        return type.FullName + ", " + type.Assembly.GetName().Name;
    }
    internal static string GetDiscriminator(JsonDerivedTypeAttribute attribute)
    {
        // With no explicit name, the discriminator equals FullTypeName, and Initialize then adds
        // no separate alias.
        return attribute.Discriminator ?? FormatFullTypeName(attribute.DerivedType);
    }
}
internal static class TypeContractCache
{
    /// <summary>
    /// Copy-on-write: readers call TryGetValue without locking, and writers replace the whole
    /// dictionary reference under syncRoot instead of changing an existing instance.
    /// </summary>
    static Dictionary<string, TypeContract> cache = new Dictionary<string, TypeContract>();
    static readonly object syncRoot = new object();
    internal static TypeContract GetOrCreate(Type type, JsonObjectContract contract = null)
    {
        if (contract == null)
        {
            contract = JsonObjectContract.Default;
        }
        string key = type.FullName + '|' + contract.Key;
        TypeContract result;
        if (cache.TryGetValue(key, out result))
        {
            return result;
        }
        // Built outside the lock, so concurrent misses may each build a contract; only the first
        // one stored is kept, and every caller returns that stored instance.
        var created = new TypeContract(type, contract);
        lock (syncRoot)
        {
            if (!cache.TryGetValue(key, out result))
            {
                cache = new Dictionary<string, TypeContract>(cache) {
                    [key] = result = created
                };
            }
        }
        return result;
    }
}
internal sealed class FieldMember : MemberBase
{
    private readonly Action<object, object> setter;
    private readonly Func<object, object> getter;
    internal override bool CanRead { get { return true; } }
    internal override bool CanWrite { get { return true; } }
    /// <summary>
    /// The setter first tries a direct field assignment. Expression.Assign throws ArgumentException
    /// for a readonly field, and that case falls back to calling FieldInfo.SetValue; any other
    /// failure leaves setter null.
    /// </summary>
    internal FieldMember(JsonObjectContract contract, FieldInfo field, JsonPropertyAttribute attribute) : base(contract, field.FieldType, field.Name, attribute)
    {
        Type declaringType = field.DeclaringType;
        try
        {
            var source = Expression.Parameter(typeof(object), "source");
            var value = Expression.Parameter(typeof(object), "value");
            var lambda = Expression.Lambda<Action<object, object>>(Expression.Assign(Expression.Field(Expression.Convert(source, declaringType), field), Expression.Convert(value, field.FieldType)), source, value);
            setter = lambda.Compile();
        }
        catch (ArgumentException)
        {
            try
            {
                var setValueMethod = typeof(FieldInfo).GetMethod("SetValue", new[] { typeof(object), typeof(object) });
                var source = Expression.Parameter(typeof(object), "source");
                var value = Expression.Parameter(typeof(object), "value");
                // FieldInfo.SetValue receives the source object as passed, so it writes into that
                // object itself.
                var lambda = Expression.Lambda<Action<object, object>>(Expression.Call(Expression.Constant(field), setValueMethod, source, value), source, value);
                setter = lambda.Compile();
            }
            catch
            {
            }
        }
        catch
        {
        }
        try
        {
            var source = Expression.Parameter(typeof(object), "source");
            // The field value is boxed to object so one delegate shape serves every field type.
            var lambda = Expression.Lambda<Func<object, object>>(Expression.Convert(Expression.Field(Expression.Convert(source, declaringType), field), typeof(object)), source);
            getter = lambda.Compile();
        }
        catch
        {
        }
    }
    internal override object GetValue(object obj)
    {
        return getter(obj);
    }
    internal override void SetValue(object obj, object value)
    {
        setter(obj, value);
    }
}
internal abstract class MemberBase
{
    private readonly object defaultValue;
    private readonly JsonPropertyAttribute attribute;
    private readonly string name;
    private readonly Type memberType;
    internal IgnoreCondition Condition { get { return attribute.ignoreCondition; } }
    internal bool Required { get { return attribute.isRequired; } }
    internal bool Transform { get { return attribute.useTransform; } }
    internal DictionaryFormat? DictionaryFormat { get { return attribute.dictionaryFormat; } }
    internal string Name { get { return name; } }
    internal Type MemberType { get { return memberType; } }
    internal abstract bool CanRead { get; }
    internal abstract bool CanWrite { get; }
    internal abstract void SetValue(object obj, object value);
    internal abstract object GetValue(object obj);
    protected MemberBase(JsonObjectContract contract, Type memberType, string memberName, JsonPropertyAttribute attribute)
    {
        this.attribute = attribute;
        this.memberType = memberType;
        // An explicit attribute Name wins; otherwise the contract's Name function converts the CLR
        // member name.
        name = attribute.Name ?? contract.Name(memberName);
        try
        {
            // Value types get their zero instance (0 for int, false for bool); reference types use
            // null.
            if (MemberType.IsValueType)
            {
                defaultValue = Activator.CreateInstance(MemberType);
            }
            else
            {
                defaultValue = null;
            }
        }
        catch
        {
            defaultValue = null;
        }
    }
    /// <summary>
    /// object.Equals compares boxed values by content, so an int member holding 0 is default, a
    /// string member holding null is default, and "" is not.
    /// </summary>
    internal bool IsDefaultValue(object value)
    {
        return object.Equals(value, defaultValue);
    }
}
internal sealed class PropertyMember : MemberBase
{
    private readonly Action<object, object> setter;
    private readonly Func<object, object> getter;
    /// <summary>
    /// Reflects whether a delegate was compiled, so a property without a getter or without a setter
    /// lands in only one of the directional lists.
    /// </summary>
    internal override bool CanRead { get { return getter != null; } }
    internal override bool CanWrite { get { return setter != null; } }
    internal PropertyMember(JsonObjectContract contract, PropertyInfo property, JsonPropertyAttribute attribute) : base(contract, property.PropertyType, property.Name, attribute)
    {
        Type declaringType = property.DeclaringType;
        // Passing true also finds non-public setters, so private setters can still be written
        // during deserialization.
        var accessor = property.GetSetMethod(true);
        if (accessor != null)
        {
            try
            {
                var source = Expression.Parameter(typeof(object), "source");
                var value = Expression.Parameter(typeof(object), "value");
                var lambda = Expression.Lambda<Action<object, object>>(Expression.Call(Expression.Convert(source, declaringType), accessor, Expression.Convert(value, property.PropertyType)), source, value);
                setter = lambda.Compile();
            }
            catch
            {
            }
        }
        accessor = property.GetGetMethod(true);
        if (accessor != null)
        {
            try
            {
                var source = Expression.Parameter(typeof(object), "source");
                var lambda = Expression.Lambda<Func<object, object>>(Expression.Convert(Expression.Call(Expression.Convert(source, declaringType), accessor), typeof(object)), source);
                getter = lambda.Compile();
            }
            catch
            {
            }
        }
    }
    internal override object GetValue(object obj)
    {
        return getter(obj);
    }
    internal override void SetValue(object obj, object value)
    {
        setter(obj, value);
    }
}
