/*
 * Evaluates deployment filters. A Filter's type selects a shared FilterHandler from a
 * case-insensitive registry keyed by class name, which works like the action registry.
 * FilterHandler<D>.Match runs the handler's Execute to get a raw value. It then compares that
 * value with the filter's value, after the variable set has parsed it, using the filter's
 * operator. Version strings, whole numbers, plain strings and sets of strings are compared in
 * different ways.
 */
using System;
using Galdezo.API.Server.V2;
using Galdezo.Common;
using Galdezo.Json;
using Version = System.Version;

namespace Galdezo.Deploy
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Filter
    {
        [JsonProperty(Required = true)]
        public string type;
        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
        public string value;
        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
        public string data;
        /// <summary>
        /// The operator is left out of the JSON when it has its default value.
        /// </summary>
        [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
        public FilterOperator @operator;

        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
        public System.Collections.Generic.List<Content> content;
    }

    public static class FilterHandlers
    {
        private static readonly System.Collections.Generic.Dictionary<string, FilterHandler> handlers = new System.Collections.Generic.Dictionary<string, FilterHandler>(32, StringComparer.OrdinalIgnoreCase);

        public static FilterHandler Get(Filter filter)
        {
            if (handlers.TryGetValue(filter.type, out var handler))
                return handler;
            else
                throw new DeployException(String.Format(I18n.UnknownHandler, filter.type));
        }

        /// <summary>
        /// One instance per class, stored under its simple name; a later class with the same name
        /// replaces the earlier one.
        /// </summary>
        internal static void Registry(Type type)
        {
            var inst = Activator.CreateInstance(type) as FilterHandler;
            handlers[type.Name] = inst;
        }
    }

    /// <summary>
    /// The constructor is internal, so code outside this assembly can only derive through
    /// FilterHandler&lt;D&gt;, whose public constructor calls it.
    /// </summary>
    public abstract class FilterHandler : BaseHandler
    {
        public abstract Type DataType { get; }
        public abstract bool Match(DeployContext context, Filter filter, object data, VariableSet variables, ExecuteContext executeContext);
        /// <summary>
        /// Filters run in the user context unless a handler overrides this.
        /// </summary>
        public virtual FilterContext Context => FilterContext.User;

        internal FilterHandler()
        {
        }

        public static string Content(DeployContext context, Filter filter, Guid contentId, string extension)
        {
            return Content(context, filter.content, contentId, extension);
        }

        public static string Content(DeployContext context, Filter filter, string filename, string extension)
        {
            return Content(context, filter.content, filename, extension);
        }
    }

    public abstract class FilterHandler<D> : FilterHandler where D : class
    {
        public override Type DataType => typeof(D);

        public FilterHandler()
        {
        }

        public abstract object Execute(DeployContext context, Filter filter, D data, VariableSet variables, ExecuteContext executeContext);

        /// <summary>
        /// A null result counts as "absent", so it matches only under NotEqual or NotContains. A
        /// string result is compared as a version when it parses as System.Version, which needs at
        /// least "major.minor". Otherwise it is compared ignoring case, or for the two ordering
        /// operators as Int64. Any other result type, or an operator with no branch, returns false.
        /// </summary>
        public override bool Match(DeployContext context, Filter filter, object data, VariableSet variables, ExecuteContext executeContext)
        {
            var result = Execute(context, filter, (D)data, variables, executeContext);
            if (result == null)
                return filter.@operator == FilterOperator.NotEqual || filter.@operator == FilterOperator.NotContains;

            var value = variables.Parse(filter.value);
            if (result is string str)
            {
                if (filter.@operator == FilterOperator.Equal)
                {
                    // The filter value is first tried as a version range and then as a partial
                    // version, so a range and a single version are both accepted.
                    if (Version.TryParse(str, out var version1))
                    {
                        VersionRange range;
                        if (VersionRange.TryParse(value, out range))
                            return range.CompareTo(version1) == 0;
                        else
                            return version1.CompareToPartial(value) == 0;
                    }
                    else
                    {
                        // A result such as "5" is not a Version, so it falls back to comparing
                        // text ignoring case.
                        return String.Equals(str, value, StringComparison.OrdinalIgnoreCase);
                    }
                }
                else if (filter.@operator == FilterOperator.NotEqual)
                {
                    if (Version.TryParse(str, out var version1))
                    {
                        VersionRange range;
                        if (VersionRange.TryParse(value, out range))
                            return range.CompareTo(version1) != 0;
                        else
                            return version1.CompareToPartial(value) != 0;
                    }
                    else
                    {
                        return !String.Equals(str, value, StringComparison.OrdinalIgnoreCase);
                    }
                }
                else if (filter.@operator == FilterOperator.Contains)
                {
                    return str.IndexOf(value, StringComparison.OrdinalIgnoreCase) != -1;
                }
                else if (filter.@operator == FilterOperator.NotContains)
                {
                    return str.IndexOf(value, StringComparison.OrdinalIgnoreCase) == -1;
                }
                else if (filter.@operator == FilterOperator.StartsWith)
                {
                    return str.StartsWith(value, StringComparison.OrdinalIgnoreCase);
                }
                else if (filter.@operator == FilterOperator.EndsWith)
                {
                    return str.EndsWith(value, StringComparison.OrdinalIgnoreCase);
                }
                else if (filter.@operator == FilterOperator.GreaterThan)
                {
                    if (Version.TryParse(str, out var version1))
                    {
                        VersionRange range;
                        if (VersionRange.TryParse(value, out range))
                            return range.CompareTo(version1) > 0;
                        else
                            return version1.CompareToPartial(value) > 0;
                    }
                    else if (Int64.TryParse(value, out var value2) && Int64.TryParse(str, out var value1))
                    {
                        return value1 > value2;
                    }
                }
                else if (filter.@operator == FilterOperator.LessThan)
                {
                    if (Version.TryParse(str, out var version1))
                    {
                        VersionRange range;
                        if (VersionRange.TryParse(value, out range))
                            return range.CompareTo(version1) < 0;
                        else
                            return version1.CompareToPartial(value) < 0;
                    }
                    else if (Int64.TryParse(value, out var value2) && Int64.TryParse(str, out var value1))
                    {
                        return value1 < value2;
                    }
                }
            }
            else if (result is System.Collections.Generic.IEnumerable<string> set)
            {
                var matched = false;
                if (filter.@operator == FilterOperator.Contains || filter.@operator == FilterOperator.NotContains)
                {
                    foreach (var item in set)
                    {
                        if (item.IndexOf(value, StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            matched = true;
                            break;
                        }
                    }
                }
                else
                {
                    foreach (var item in set)
                    {
                        if (String.Equals(item, value, StringComparison.OrdinalIgnoreCase))
                        {
                            matched = true;
                            break;
                        }
                    }
                }

                if (filter.@operator == FilterOperator.Equal || filter.@operator == FilterOperator.Contains)
                    return matched;
                else if (filter.@operator == FilterOperator.NotEqual || filter.@operator == FilterOperator.NotContains)
                    return !matched;
            }

            return false;
        }
    }
}
