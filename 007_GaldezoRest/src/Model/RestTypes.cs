/*
 * Describes REST members and value types, built by reflection over CLR methods and properties,
 * that read request input, call resource methods and move values in and out of objects. An
 * operation wraps a method and turns each parameter into an OperationParameter; MapParameters then
 * builds the argument array from a request context, a RestEntry or key/value pairs, and Invoke
 * calls the method. A property compiles getter and setter delegates, then removes access flags its
 * accessors can't support. RestSimpleType converts raw input into scalar CLR values. RestType
 * supplies name splitting, inheritance checks and equality by FullName, which all members reach
 * through their model.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Galdezo.Json;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.ExceptionServices;
namespace Galdezo.Rest.Model
{
    /// <summary>
    /// A reflected method exposed as a REST operation; the inherited Type is the RestType of its
    /// return value, or null for a void method.
    /// </summary>
    public class RestOperationType : RestMemberType
    {
        private readonly OperationParameter[] _parameters;
        private readonly MethodInfo _method;
        private readonly RestOperationAttribute _attribute;
        private readonly string _name;
        private readonly RestOperationType _overrides;

        public RestOperationKind Kind => _attribute.Type;

        public string Name => _name;

        public RestOutputFormat Format => _attribute.Format;

        public override RestMemberKind MemberType => RestMemberKind.Operation;

        internal OperationParameter[] Parameters => _parameters;

        internal RestOperationAttribute OperationAttribute => _attribute;

        public bool Audit => _attribute.Audit;

        public RestOperationType Overrides => _overrides;

        /// <summary>
        /// The return type is resolved through parent.Model before the body runs, so a void method
        /// reaches the body with Type already null.
        /// </summary>
        internal RestOperationType(RestType parent, MethodInfo operation, RestOperationAttribute attribute, RestOperationType overrides = null)
            : base(parent, operation.ReturnType != typeof(void) ? parent.Model.Get(operation.ReturnType, true) : null)
        {
            _attribute = attribute;
            _method = operation;
            _name = GetOperationName(operation, attribute);
            _overrides = overrides;
            // Only the Function kind needs a result type; other kinds may wrap void methods.
            if (attribute.Type == RestOperationKind.Function)
            {
                if (Type == null)
                    throw new ArgumentException(StringLookup.tt("", 61787), StringLookup.tt("", 58426));
            }
            var parameters = new List<OperationParameter>();
            foreach (var parameter in operation.GetParameters())
            {
                var propertyAttribute = System.Attribute.GetCustomAttribute(parameter, typeof(RestOperationPropertyAttribute), true) as RestOperationPropertyAttribute;
                // A parameter counts as required exactly when the method gives it no default, and
                // the default value is kept only when one exists.
                var p = new OperationParameter(parent.Model, parameter.Name, parameter.ParameterType, propertyAttribute, !parameter.HasDefaultValue, parameter.HasDefaultValue ? parameter.DefaultValue : null);
                parameters.Add(p);
            }

            _parameters = parameters.ToArray();
        }

        /// <summary>
        /// Rebuilds an operation for a new parent from another operation's method and attribute, so
        /// the parameter converters are looked up again through the new parent's model.
        /// </summary>
        internal RestOperationType(RestType parent, RestOperationType operation, RestOperationType overrides = null)
           : this(parent, operation._method, operation._attribute, overrides)
        { }
        /// <summary>
        /// An explicit attribute name wins; otherwise the method name is converted with
        /// StrictCamelBack, the same rule GetPropertyName uses for properties.
        /// </summary>
        internal static string GetOperationName(MethodInfo operation, RestOperationAttribute attribute)
        {
            if (attribute.Name != null)
                return attribute.Name;

            return JsonNameConverter.StrictCamelBack.Convert(operation.Name);
        }
        /// <summary>
        /// Only the name is compared, ignoring case; the parameters argument plays no part in the
        /// match.
        /// </summary>
        public bool Match(string name, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            return string.Equals(name, Name, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Fills one argument slot per declared parameter, in order, from one of three input
        /// shapes: an array of key/value pairs, a RestEntry or null, or anything else.
        /// </summary>
        public object[] MapParameters(RestRequestContext request, object input)
        {
            var output = new object[_parameters.Length];
            // Counts request-context slots already filled, so positional pairs skip them: for
            // (RestRequestContext ctx, int a, int b) with pairs [(null,1),(null,2)], a takes
            // pairs[0] and b takes pairs[1].
            int contextCount = 0;
            for (int i = 0; i < _parameters.Length; i++)
            {
                var parameter = _parameters[i];
                if (parameter.Binding == ParameterSource.RequestContext)
                {
                    output[i] = request;
                    contextCount++;
                    continue;
                }
                else if (input is KeyValuePair<string, object>[])
                {
                    var pairs = input as KeyValuePair<string, object>[];
                    int index = -1;
                    // An unnamed pair at this parameter's position is remembered but the scan goes
                    // on; a pair whose key matches the parameter name, ignoring case, replaces it
                    // and ends the scan.
                    for (int j = 0; j < pairs.Length; j++)
                    {
                        if (i - contextCount == j && pairs[j].Key == null)
                            index = j;
                        else if (pairs[j].Key != null && pairs[j].Key.Equals(parameter.ParameterName, StringComparison.OrdinalIgnoreCase))
                        {
                            index = j;
                            break;
                        }
                    }
                    // Values pass through the parameter's RestType converter when one was
                    // resolved, and are used as they are otherwise.
                    if (index != -1)
                        output[i] = parameter.Converter != null ? parameter.Converter.Create(pairs[index].Value) : pairs[index].Value;
                    else if (!parameter.IsRequired)
                        output[i] = parameter.DefaultValue;
                    else
                        throw new RestBadRequestException(StringLookup.tt("", 62078), new[] { parameter.ParameterName });
                    continue;
                }
                else if (input is RestEntry || input == null)
                {
                    // An entry-bound parameter gets the whole input, or a new entry from the
                    // request's model when the input is null, rather than a single value.
                    if (parameter.Binding == ParameterSource.Entry)
                        output[i] = input ?? request.Model.CreateEntry();
                    else
                    {
                        object value;
                        // Other parameters look up their own name in the entry; with a null input
                        // every lookup misses, so defaults apply and required parameters fail.
                        if (input != null && (input as RestEntry).TryGetValue(parameter.ParameterName, out value))
                            output[i] = parameter.Converter != null ? parameter.Converter.Create(value) : value;
                        else if (!parameter.IsRequired)
                            output[i] = parameter.DefaultValue;
                        else
                            throw new RestBadRequestException(StringLookup.tt("", 62078), new[] { parameter.ParameterName });
                    }
                }
                else if (!parameter.IsRequired)
                    output[i] = parameter.DefaultValue;
                else
                    throw new RestBadRequestException(StringLookup.tt("", 62078), new[] { parameter.ParameterName });
            }
            return output;
        }

        /// <summary>
        /// Calls the wrapped method by reflection. A TargetInvocationException is unwrapped, and
        /// its inner exception is rethrown with its original stack trace.
        /// </summary>
        public virtual object Invoke(object resource, object[] parameters)
        {
            try
            {
                return _method.Invoke(resource, parameters);
            }
            catch (TargetInvocationException e)
            {
                if (e.InnerException != null)
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                else
                    throw;
                // Throw never returns, so this line runs on no path; it exists because the method
                // must return on every path.
                return null;
            }
        }
        /// <summary>
        /// Linear, case-insensitive search by parameter name; the first match wins, and null means
        /// no such parameter.
        /// </summary>
        internal OperationParameter FindParameter(string name)
        {
            if (_parameters != null)
            {
                foreach (var parameter in _parameters)
                {
                    if (string.Equals(name, parameter.ParameterName, StringComparison.OrdinalIgnoreCase))
                        return parameter;
                }
            }
            return null;
        }
        /// <summary>
        /// Tells MapParameters how to fill a slot: from a named or positional value, with the
        /// request context itself, or with the whole entry.
        /// </summary>
        internal enum ParameterSource
        {
            Value,
            RequestContext,
            Entry
        }
        /// <summary>
        /// Metadata for one method parameter: its converter, whether it is required, its default
        /// value and its binding.
        /// </summary>
        internal class OperationParameter
        {
            private readonly RestOperationPropertyAttribute _attribute;
            private readonly string _name;
            private readonly ParameterSource _binding;
            private readonly RestType _converter;
            private readonly bool _required;
            private readonly object _defaultValue;
            internal string ParameterName => _name;

            internal ParameterSource Binding => _binding;

            internal RestType Converter => _converter;

            internal bool IsRequired => _required;
            internal object DefaultValue => _defaultValue;
            internal RestOperationPropertyAttribute PropertyAttribute => _attribute;

            /// <summary>
            /// With no attribute, a parameter is not sensitive but is audited.
            /// </summary>
            public bool IsSensitive => _attribute?.Sensitive ?? false;

            public bool IsAudited => _attribute?.Audit ?? true;

            internal OperationParameter(RestModel model, string name, Type type, RestOperationPropertyAttribute attribute, bool required, object defaultValue)
            {
                _name = name;
                // Resolved for every parameter, even context and entry ones whose slots are filled
                // without conversion.
                _converter = model.Get(type, true);
                _required = required;
                _defaultValue = defaultValue;
                _attribute = attribute;


                // The context is matched by exact type only, so a subclass of RestRequestContext
                // binds as Value.
                if (type == typeof(RestRequestContext))
                {
                    _binding = ParameterSource.RequestContext;
                    return;
                }
                // Entry binding accepts RestEntry and any type derived from it.
                if (type == typeof(RestEntry) || type.IsSubclassOf(typeof(RestEntry)))
                {
                    _binding = ParameterSource.Entry;
                    return;
                }
                _binding = ParameterSource.Value;
            }
        }
    }
    /// <summary>
    /// Common base of operations and properties: the declaring RestType and the RestType of the
    /// member's value.
    /// </summary>
    public abstract class RestMemberType
    {
        private readonly RestType _parent;
        private readonly RestType _type;

        public abstract RestMemberKind MemberType { get; }
        public RestType Type => _type;

        public RestType Parent => _parent;
        protected RestMemberType(RestType parent, RestType type)
        {
            _type = type;
            _parent = parent;
        }
    }
    /// <summary>
    /// A property whose target resolves to an Entity; CreateProperty chooses this class for such
    /// properties.
    /// </summary>
    public class RestNavigationPropertyType : RestPropertyType
    {
        /// <summary>
        /// Null when the overridden property is a plain property rather than a navigation one.
        /// </summary>
        public new RestNavigationPropertyType Overrides => base.Overrides as RestNavigationPropertyType;
        protected RestNavigationPropertyType(RestNavigationPropertyType property, RestComplexType parent = null)
            : base(property, parent)
        { }
        internal RestNavigationPropertyType(RestComplexType parent, PropertyInfo property, RestPropertyAttribute attribute, RestPropertyType overrides = null)
            : base(parent, property, attribute, overrides)
        {  }
    }
    /// <summary>
    /// A reflected CLR property exposed as a REST property, with compiled accessors and access
    /// flags.
    /// </summary>
    public class RestPropertyType : RestMemberType
    {
        /// <summary>
        /// Compiled accessors; each stays null when the accessor is missing or building the
        /// expression fails.
        /// </summary>
        protected Action<object, object> setter;
        protected Func<object, object> getter;

        private readonly RestPropertyAttribute _attribute;
        private readonly string _name;
        private readonly bool _nullable;
        private readonly RestPropertyAccessFlags _access;
        private readonly RestPropertyType _overrides;

        public string Name => _name;

        public bool Key => _attribute.Key;

        public bool Required => _attribute.Required;

        public bool Nullable => _nullable;

        public bool Searchable => _attribute.Searchable;

        public bool Markdown => _attribute.Markdown;

        public RestPropertyAccessFlags Access => _access;

        public RestPropertyType Overrides => _overrides;

        public override RestMemberKind MemberType => RestMemberKind.Property;

        internal RestPropertyAttribute Attribute => _attribute;

        public new RestComplexType Parent => base.Parent as RestComplexType;

        public bool Sensitive => _attribute.Sensitive;

        public bool Audit => _attribute.Audit;

        /// <summary>
        /// Copies another property onto an optional new parent, sharing its attribute and reusing
        /// its computed name, access, nullability and overrides.
        /// </summary>
        protected RestPropertyType(RestPropertyType property, RestComplexType parent = null)
            : base(parent ?? property.Parent, property.Type)
        {
            _attribute = property._attribute;
            _name = property.Name;
            _access = property.Access;
            _nullable = property.Nullable;
            _overrides = property.Overrides;
        }
        internal RestPropertyType(RestComplexType parent, PropertyInfo property, RestPropertyAttribute attribute, RestPropertyType overrides = null)
            : base(parent, parent.Model.Get(property.PropertyType, true))
        {
            _attribute = attribute;
            _name = GetPropertyName(property, attribute);
            _access = attribute.Access;
            _overrides = overrides;
            // Nullable<T> is always nullable, other value types never are, and reference types
            // follow the attribute.
            if (property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                _nullable = true;
            }
            else if (property.PropertyType.IsValueType)
            {
                _nullable = false;
            }
            else
                _nullable = attribute.Nullable;

            // Expressions cast the object target to the declaring type, so callers must pass
            // instances of that type.
            var resourceType = property.DeclaringType;
            var setMethod = property.GetSetMethod(true);
            if (setMethod != null)
            {
                try
                {
                    var target = System.Linq.Expressions.Expression.Parameter(typeof(object), StringLookup.tt("", 60888));
                    var parameter = System.Linq.Expressions.Expression.Parameter(typeof(object), StringLookup.tt("", 62548));
                    // Builds (target, value) =>
                    // ((DeclaringType)target).setter((PropertyType)value), so SetValue skips
                    // reflection on each call.
                    var lambda = System.Linq.Expressions.Expression.Lambda<Action<object, object>>(System.Linq.Expressions.Expression.Call(System.Linq.Expressions.Expression.Convert(target, resourceType), setMethod, System.Linq.Expressions.Expression.Convert(parameter, property.PropertyType)), target, parameter);
                    setter = lambda.Compile();
                }
                catch { }
            }
            // Without a usable public setter the property can't be written on create or modify;
            // short-circuit keeps setMethod from being read when it is null.
            if (setter == null || !setMethod.IsPublic)
            {
                _access &= ~(RestPropertyAccessFlags.Create | RestPropertyAccessFlags.Modify);
            }

            var getMethod = property.GetGetMethod(true);
            if (getMethod != null)
            {
                try
                {
                    var target = System.Linq.Expressions.Expression.Parameter(typeof(object), StringLookup.tt("", 60888));
                    // Boxes the property value to object, so value-type properties return boxed
                    // values.
                    var lambda = System.Linq.Expressions.Expression.Lambda<Func<object, object>>(System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.Call(System.Linq.Expressions.Expression.Convert(target, resourceType), getMethod), typeof(object)), target);
                    getter = lambda.Compile();
                }
                catch { }
            }
            // Read access is removed the same way when the getter is missing, failed to compile or
            // isn't public.
            if (getter == null || !getMethod.IsPublic)
            {
                _access &= ~RestPropertyAccessFlags.Read;
            }

        }

        internal static string GetPropertyName(PropertyInfo property, RestPropertyAttribute attribute)
        {
            if (attribute.Name != null)
                return attribute.Name;
            return JsonNameConverter.StrictCamelBack.Convert(property.Name);
        }

        /// <summary>
        /// Picks the class from the resolved target kind: Entity gives a navigation property,
        /// Simple or Complex gives a plain one, and any other kind or an unresolvable type gives
        /// null.
        /// </summary>
        internal static RestPropertyType CreateProperty(RestComplexType parent, PropertyInfo property, RestPropertyAttribute attribute, RestPropertyType overrides = null)
        {
            var targetType = parent.Model.Get(property.PropertyType, true);
            if (targetType == null)
                return null;
            if (targetType.Type == RestValueType.Entity)
                return new RestNavigationPropertyType(parent, property, attribute, overrides);
            if (targetType.Type == RestValueType.Simple || targetType.Type == RestValueType.Complex)
                return new RestPropertyType(parent, property, attribute, overrides);
            return null;
        }
        /// <summary>
        /// Non-public accessors are still compiled, so GetValue and SetValue can work even after
        /// the matching access flag was removed.
        /// </summary>
        public object GetValue(object resource)
        {
            return getter(resource);
        }

        public void SetValue(object resource, object value)
        {
            setter(resource, value);
        }
    }
    /// <summary>
    /// A scalar value type whose FullName is supplied by the model.
    /// </summary>
    public class RestSimpleType : RestType
    {
        private readonly string fullName;
        private readonly IRestAnnotation annotation;
        public override RestValueType Type => RestValueType.Simple;
        public override IRestAnnotation TypeAnnotation => annotation;
        public override string FullName => fullName;
        internal RestSimpleType(RestModel model, Type type, string fullname) : base(model, type)
        {
            fullName = fullname;
            // The annotation value drops the first four characters of the name when it starts with
            // a looked-up prefix, compared ignoring case.
            annotation = new Annotations.RestStringAnnotation(StringLookup.tt("", 59445), StringLookup.tt("", 59508) + (fullname.StartsWith(StringLookup.tt("", 63671), StringComparison.OrdinalIgnoreCase) ? fullname.Substring(4) : fullname));
        }

        /// <summary>
        /// One fixed culture is shared by all instances, so DateTime parsing doesn't depend on the
        /// current thread culture.
        /// </summary>
        static readonly System.Globalization.CultureInfo parseCulture = System.Globalization.CultureInfo.GetCultureInfo(StringLookup.tt("", 58293));
        internal override RestType ResolveTarget(RestType parent)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Converts raw input to the native type; null always gives null.
        /// </summary>
        public override object Create(object input)
        {
            if (input == null)
                return null;
            var inputType = input.GetType();
            if (type == typeof(string))
            {
                // String targets accept strings and primitives through ToString; other
                // IConvertible inputs, such as a decimal, reach ChangeType below.
                if (inputType == typeof(string) || inputType.IsPrimitive)
                {
                    return input.ToString();
                }
            }
            if (type == typeof(Guid))
            {
                if (inputType == typeof(Guid))
                    return input;
                else
                    return Guid.Parse(input.ToString());
            }
            else if (type == typeof(DateTime))
            {
                // AdjustToUniversal turns text with an offset into a UTC value.
                return DateTime.Parse(input.ToString(), parseCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);
            }
            else if (type == typeof(TimeSpan))
            {
                // Expects an ISO 8601 duration, so "PT1H30M" gives one hour thirty minutes.
                return System.Xml.XmlConvert.ToTimeSpan(input.ToString());
            }
            else if (type == typeof(Version))
            {
                // These branches cast input to string, so non-string input throws
                // InvalidCastException instead of a bad-request error.
                return Version.Parse((string)input);
            }
            else if (type == typeof(System.Net.IPAddress))
            {
                return System.Net.IPAddress.Parse((string)input);
            }
            else if (type == typeof(Uri))
            {
                return new Uri((string)input);
            }
            else if (type == typeof(byte[]))
            {
                // Byte arrays arrive as Base64 text.
                return Convert.FromBase64String((string)input);
            }
            else if (type == typeof(object))
            {
                return input;
            }
            else if (input is IConvertible)
            {
                // Fallback for other types: a string "42" aimed at int becomes 42 through
                // ChangeType.
                return Convert.ChangeType(input, type);
            }
            // Input that no branch can convert becomes a bad-request error naming both types.
            throw new RestBadRequestException(string.Format(StringLookup.tt("", 63148), inputType, type), StringLookup.tt("", 62595));
        }
        /// <summary>
        /// Simple values have no structure, so context, path and extend are ignored and Load is
        /// just Create.
        /// </summary>
        public override object Load(object context, string path, object input, bool extend )
        {
            return Create(input);
        }
    }
    /// <summary>
    /// Base of all model types; equality and hashing use FullName, so two instances with the same
    /// name count as the same type.
    /// </summary>
    public abstract class RestType
    {
        protected readonly Type type;
        protected readonly RestModel model;
        protected readonly bool isInterface;
        public abstract RestValueType Type { get; }
        public abstract IRestAnnotation TypeAnnotation { get; }
        public abstract string FullName { get; }
        public abstract object Create(object input);

        public abstract object Load(object context, string path, object input, bool extend = false);
        public Type NativeType => type;

        public RestModel Model => model;

        public bool IsInterface => isInterface;

        public virtual RestType BaseType => null;
        /// <summary>
        /// Text after the last dot, or empty when there is no dot; "A.B.C" gives "C". For names
        /// with a looked-up prefix the last character is also dropped.
        /// </summary>
        public string Name
        {
            get
            {
                var i = FullName.LastIndexOf('.');
                if (i == -1) return string.Empty;
                if (FullName.StartsWith(StringLookup.tt("", 63349)))
                {
                    return FullName.Substring(i + 1, FullName.Length - i - 2);
                }
                else
                    return FullName.Substring(i + 1);
            }
        }

        /// <summary>
        /// Text before the last dot: "A.B.C" gives "A.B". For prefixed names the first 11
        /// characters are skipped as well.
        /// </summary>
        public string Namespace
        {
            get
            {
                var i = FullName.LastIndexOf('.');
                if (i == -1) return string.Empty;
                if (FullName.StartsWith(StringLookup.tt("", 62345)))
                {
                    return FullName.Substring(11, i - 11);
                }
                else
                    return FullName.Substring(0, i);
            }
        }
        internal RestType(RestModel model, Type type)
        {
            this.model = model;
            this.type = type;
            isInterface = type.IsInterface;
        }
        internal virtual void ApplyResourceAttribute(RestResourceAttribute attribute)
        {
        }
        /// <summary>
        /// A leading '#' is ignored and the comparison is ordinal, so "#A.B" matches "A.B".
        /// </summary>
        internal bool MatchesFullName(string name)
        {
            return string.Equals(name.TrimStart('#'), FullName, StringComparison.Ordinal);
        }
        abstract internal RestType ResolveTarget(RestType type);
        /// <summary>
        /// True when the name matches this type or any type up its BaseType chain.
        /// </summary>
        internal virtual bool MatchesTypeName(string name)
        {
            RestType p = this;
            name = name.TrimStart('#');
            while(p != null)
            {
                if (string.Equals(name, p.FullName, StringComparison.Ordinal))
                    return true;
                p = p.BaseType;
            }
            return false;
        }

        /// <summary>
        /// Walks the BaseType chain comparing references, since == isn't overloaded here; when that
        /// fails, an interface target is checked through CLR assignability of the native types.
        /// </summary>
        internal bool InheritsFrom(RestType type)
        {
            RestType p = this;
            while (p != null)
            {
                if (type == p)
                    return true;
                p = p.BaseType;
            }
            return type.IsInterface && type.NativeType.IsAssignableFrom(NativeType);
        }

        /// <summary>
        /// True when type is this type or one of its bases. When isOutput is set, a type derived
        /// from this one is accepted too, and an interface whose native type is assignable from
        /// this native type also passes.
        /// </summary>
        internal bool IsAssignableFrom(RestType type, bool isOutput)
        {
            RestType p = this;
            while(p != null)
            {
                if (type == p)
                    return true;
                p = p.BaseType;
            }
            return isOutput && type.InheritsFrom(this) || (type.IsInterface && type.NativeType.IsAssignableFrom(NativeType));
        }

        public override bool Equals(object obj)
        {

            // Same reference, or the same FullName compared ordinally, which matches the
            // FullName-based hash code.
            return (obj is RestType t) && (ReferenceEquals(this, t) || string.Equals(this.FullName, t.FullName));
        }
        public override int GetHashCode()
        {
            return FullName.GetHashCode();
        }
    }
}
