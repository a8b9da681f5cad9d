/*
 * Wraps a stored filter record and decides whether that filter matches on the running machine or
 * for its user. Filter outcomes are reached in two ways: PredictResult asks the filter's handler
 * to guess the value ahead of time, while ExecuteAndMatch and ExecuteAsync run the handlers for
 * real. Both routes pass the value they obtain to IsMatch, which compares it with the filter's
 * Value under the filter's Operator. ApplyToContent and EnumerateContentRefs use the prediction to
 * decide whether content linked through the filter's attributes should be gathered or listed.
 * ToDalFilter goes the other way, turning an API filter into a stored record.
 */
namespace Galdezo.Agent.BLL
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Galdezo.Agent.Shared;
    using Galdezo.Common;
    using Galdezo.Logger;

    public sealed class Filter : Shared.Filter
    {
        /// <summary>
        /// Backing record that every overridden property reads from; nothing in this class writes
        /// to it after construction.
        /// </summary>
        private readonly Galdezo.Agent.DAL.Filter m_Filter;
        public override Guid ID => m_Filter.ID;
        public override string Type => m_Filter.Type;
        /// <summary>
        /// The stored operator is cast with no range check, so an unknown number becomes an enum
        /// value that no branch of IsMatch tests, and IsMatch then returns false.
        /// </summary>
        public override FilterOperator Operator => (FilterOperator)m_Filter.Operator;
        public override FilterContext Context => (FilterContext)m_Filter.Context;
        public override string Value => m_Filter.Value;
        public override Dictionary<string, object>? Settings => m_Filter.Settings;
        /// <summary>
        /// Fills the Attributes dictionary from the record's attributes by indexer assignment, so
        /// two attributes with the same ID leave only the later one.
        /// </summary>
        internal Filter(Galdezo.Agent.DAL.Filter filter)
        {
            m_Filter = filter;

            foreach (Galdezo.Agent.DAL.Attribute attr in filter.Attributes)
            {
                Attributes[attr.ID] = new Attribute(attr);
            }
        }
        /// <summary>
        /// Adds the snapshots of content linked by this filter's attributes to the shared snapshots
        /// dictionary. A caller that already knows the filter fails passes negativeMatch as true;
        /// otherwise the prediction is consulted, and only a definite NoMatch counts, so
        /// NotPredictable still collects content.
        /// </summary>
        internal void ApplyToContent(ref Dictionary<Guid, PackageSnapshot> snapshots, Shared.ExecuteContext context, ExecuteContextStage stage, bool negativeMatch)
        {
            if (!negativeMatch)
            {
                negativeMatch = PredictResult(context) == FilterPredictResult.NoMatch;
            }

            foreach (KeyValuePair<string, Shared.Attribute> pair in Attributes)
            {
                var link = pair.Value.Link;
                if (link != null && link.Type == EntityType.Content)
                {
                    // The check sits inside the content-link test, so a filter whose attributes
                    // link no content returns without logging; the first content link seen under a
                    // negative match ends the whole method.
                    if (negativeMatch)
                    {
                        LogManager.Write(LogLevel.Info, $"Cross filter match {Type} {Operator} {Value} for retrieving content, no match found");
                        return;
                    }

                    var environment = EnvironmentContextToken.Get(context);
                    // A link whose ID is not found in the zone's package set gives null and is
                    // skipped by the null-conditional call.
                    var contentRef = environment.Zone.PackageSet.Get(link.ID);
                    contentRef?.Snapshots.CollectDependencies(ref snapshots, context, stage);
                }
            }
        }

        /// <summary>
        /// Lazily yields the content references linked by this filter's attributes. As an iterator,
        /// nothing here runs, including the prediction, until the caller starts enumerating.
        /// </summary>
        internal IEnumerable<Shared.ContentRef> EnumerateContentRefs(Shared.ExecuteContext executeContext, bool knownNoMatch, bool bypassSettings)
        {
            if (!knownNoMatch)
            {
                knownNoMatch = PredictResult(executeContext) == FilterPredictResult.NoMatch;
            }

            foreach (KeyValuePair<string, Shared.Attribute> pair in Attributes)
            {
                Shared.Attribute? attribute = pair.Value;

                // A link counts here only when it is a ContentRef instance, whereas ApplyToContent
                // tests the link's Type instead.
                if (attribute.Link is Shared.ContentRef link)
                {
                    // Unless bypassSettings is set, attributes flagged SourceActiveOnly are
                    // skipped. bool.TryParse accepts "true" in any letter case, so "True" skips
                    // the attribute, while "1" or a missing key does not. This test runs before
                    // the no-match test, so a filter whose only links are skipped yields nothing
                    // and logs nothing.
                    if (!bypassSettings && attribute.Settings.TryGetValue("SourceActiveOnly", out var sourceActiveOnly)
                        && bool.TryParse(sourceActiveOnly?.ToString(), out bool sourceActiveOnlyValue) && sourceActiveOnlyValue)
                    {
                        continue;
                    }
                    // On a known no-match, the first link that survives the settings test logs
                    // once and stops the enumeration, so no reference at all is returned.
                    if (knownNoMatch)
                    {
                        LogManager.Write(LogLevel.Info, $"Cross filter match {Type} {Operator} {Value} for retrieving content, no match found");
                        yield break;
                    }

                    yield return link;
                }
            }
        }

        /// <summary>
        /// Returns Match or NoMatch only when the handler can compute the value in advance; a null
        /// context, a handler that is not predictable, an unpredictable result or any exception
        /// gives NotPredictable.
        /// </summary>
        internal FilterPredictResult PredictResult(Shared.ExecuteContext? context)
        {
            if (context == null)
            {
                return FilterPredictResult.NotPredictable;
            }

            try
            {
                var handler = ModuleLoader.Get(this);
                // A filter type with no handler is treated as a definite NoMatch, just as
                // ExecuteAndMatch returns false when it finds no handler.
                if (handler == null)
                {
                    return FilterPredictResult.NoMatch;
                }

                if (!handler.Predictable)
                {
                    return FilterPredictResult.NotPredictable;
                }

                var executeContext = handler.Create(context, this);
                var result = handler.Predict(executeContext);

                if (!result.Predictable)
                {
                    return FilterPredictResult.NotPredictable;
                }

                // The predicted value goes through the same IsMatch comparison as an executed
                // value, so prediction and execution agree on operator rules.
                bool match = IsMatch(executeContext, result.Value);
                return match ? FilterPredictResult.Match : FilterPredictResult.NoMatch;
            }
            catch
            {
                return FilterPredictResult.NotPredictable;
            }
        }

        /// <summary>
        /// Runs the filter's handlers and reports whether the final value matches. Handlers from
        /// filter.Create run in order, each receiving the same execute context; each one overwrites
        /// result, so only the last handler's value reaches IsMatch. With no handlers, result stays
        /// null and IsMatch takes its null branch. Any exception is logged as a warning and yields
        /// false.
        /// </summary>
        internal bool ExecuteAndMatch(Shared.ExecuteContext context)
        {
            try
            {
                object? result = null;

                FilterHandlerBase? filter = ModuleLoader.Get(this);
                if (filter == null)
                {
                    LogManager.Write(LogLevel.Warning, (Context == FilterContext.User ? "User" : "Computer") + " filter " + Type + " not found");
                    return false;
                }

                LogManager.Write(LogLevel.Info, $"Executing {(Context == FilterContext.User ? "User" : "Computer")} filter {Type} {Operator.ToString().ToLower()} {Value}");
                var executeContext = filter.Create(context, this);

                var id = 0;
                foreach (var handler in filter.Create(executeContext))
                {
                    // User-context handlers go to the user host when one exists, and get their
                    // zero-based position as id; otherwise, including user handlers with no host,
                    // the handler runs in this process.
                    if (handler.Context == FilterContext.User && context.Environment.UserHost != null)
                    {
                        result = context.Environment.UserHost.ExecuteFilter(executeContext, id).Result;
                    }
                    else
                    {
                        result = handler.Execute(executeContext);
                    }
                    id++;
                }

                bool ret = IsMatch(executeContext, result);

                // A string result is not an IEnumerable<string>, so it is logged quoted; a list of
                // strings is logged bracketed and joined by "; ", and null as NULL.
                LogManager.Write(LogLevel.Info, $"{(Context == FilterContext.User ? "User" : "Computer")} filter {Type} result: {(ret ? "Match" : "Not matched")} for value: {((result as IEnumerable<string>) is IEnumerable<string> strings ? $"[{string.Join("; ", strings)}]" : (result != null ? $"\"{result}\"" : "NULL"))} {Operator.ToString().ToLower()} {Value}");
                return ret;
            }
            catch (Exception e)
            {
                LogManager.Write(LogLevel.Warning, $"{(Context == FilterContext.User ? "User" : "Computer")} filter {Type} {Operator.ToString().ToLower()} {Value}", e);
                return false;
            }
        }
        /// <summary>
        /// Same steps as ExecuteAndMatch, except user-context handlers are awaited through the user
        /// host's asynchronous call instead of reading its result directly.
        /// </summary>
        internal async Task<bool> ExecuteAsync(Shared.ExecuteContext context)
        {
            try
            {
                object? result = null;

                FilterHandlerBase? filter = ModuleLoader.Get(this);
                if (filter == null)
                {
                    LogManager.Write(LogLevel.Warning, (Context == FilterContext.User ? "User" : "Computer") + " filter " + Type + " not found");
                    return false;
                }

                LogManager.Write(LogLevel.Info, $"Executing {(Context == FilterContext.User ? "User" : "Computer")} filter {Type} {Operator.ToString().ToLower()} {Value}");
                var executeContext = filter.Create(context, this);

                var id = 0;
                foreach (var handler in filter.Create(executeContext))
                {
                    if (handler.Context == FilterContext.User && context.Environment.UserHost != null)
                    {
                        result = (await (context.Environment.UserHost as UserHost)!.ExecuteFilterAsync(executeContext, id)).Result;
                    }
                    else
                    {
                        result = handler.Execute(executeContext);
                    }
                    id++;
                }

                bool ret = IsMatch(executeContext, result);

                LogManager.Write(LogLevel.Info, $"{(Context == FilterContext.User ? "User" : "Computer")} filter {Type} result: {(ret ? "Match" : "Not matched")} for value: {((result as IEnumerable<string>) is IEnumerable<string> strings ? $"[{string.Join("; ", strings)}]" : (result != null ? $"\"{result}\"" : "NULL"))} {Operator.ToString().ToLower()} {Value}");
                return ret;
            }
            catch (Exception e)
            {
                LogManager.Write(LogLevel.Warning, $"{(Context == FilterContext.User ? "User" : "Computer")} filter {Type} {Operator.ToString().ToLower()} {Value}", e);
                return false;
            }
        }

        /// <summary>
        /// Compares a handler's value with the filter's Value under its Operator. Text comparisons
        /// ignore case; numeric-looking text is compared as a Version or as a long, and any
        /// operator or type pairing not handled falls through to false.
        /// </summary>
        private static bool IsMatch(FilterExecuteContext context, object? value)
        {
            var filter = context.Filter;

            if (value == null)
            {
                // A missing value matches only the negative and IsNull operators; for example, a
                // null value with Equal gives false, but with NotContains gives true.
                return filter.Operator == FilterOperator.NotEqual || filter.Operator == FilterOperator.NotContains || filter.Operator == FilterOperator.IsNull;
            }

            // check for exists before parsing or any action that has null exception
            if (filter.Operator == FilterOperator.IsNotNull)
            {
                return true;
            }

            // Variables in the filter's Value are expanded first, and every comparison below uses
            // the expanded text.
            string filterValue = context.Variables.Parse(filter.Value);

            // For a collection, Contains and NotContains test whether any item holds the filter
            // text, while Equal and NotEqual test whether any item equals it. Other operators
            // applied to a collection, IsNull among them, fall out of this branch and return
            // false. An empty collection matches nothing, so NotEqual and NotContains give true.
            if (value is ICollection<string> enumerable)
            {
                bool matched = false;
                if (filter.Operator == FilterOperator.Contains || filter.Operator == FilterOperator.NotContains)
                {
                    foreach (string item in enumerable)
                    {
                        if (item.IndexOf(filterValue, StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            matched = true;
                            break;
                        }
                    }
                    return filter.Operator == FilterOperator.Contains ? matched : !matched;

                }
                else if (filter.Operator == FilterOperator.Equal || filter.Operator == FilterOperator.NotEqual)
                {
                    foreach (string item in enumerable)
                    {
                        if (string.Equals(item, filterValue, StringComparison.OrdinalIgnoreCase))
                        {
                            matched = true;
                            break;
                        }
                    }
                    return filter.Operator == FilterOperator.Equal ? matched : !matched;
                }

            }
            else
            {
                string? valueStr = value as string;
                if (valueStr == null)
                {
                    valueStr = value.ToString();
                }

                // When the value parses as a Version, the filter text is tried first as a
                // VersionRange and otherwise compared partially; only text that is not a Version
                // is compared as a plain string.
                if (filter.Operator == FilterOperator.Equal)
                {
                    if (Version.TryParse(valueStr, out var versionObj))
                    {
                        if (VersionRange.TryParse(filterValue, out var range))
                        {
                            return range.CompareTo(versionObj) == 0;
                        }
                        else
                        {
                            return versionObj.CompareToPartial(filterValue) == 0;
                        }
                    }
                    else
                    {
                        return string.Equals(valueStr, filterValue, StringComparison.OrdinalIgnoreCase);
                    }
                }
                else if (filter.Operator == FilterOperator.NotEqual)
                {
                    if (Version.TryParse(valueStr, out var versionObj))
                    {
                        if (VersionRange.TryParse(filterValue, out var range))
                        {
                            return range.CompareTo(versionObj) != 0;
                        }
                        else
                        {
                            return versionObj.CompareToPartial(filterValue) != 0;
                        }
                    }
                    else
                    {
                        return !string.Equals(valueStr, filterValue, StringComparison.OrdinalIgnoreCase);
                    }
                }
                else if (filter.Operator == FilterOperator.Contains)
                {
                    // An empty filter text is found at index 0, so Contains gives true and
                    // NotContains gives false for any value; StartsWith and EndsWith likewise give
                    // true for empty text.
                    return (valueStr.IndexOf(filterValue, StringComparison.OrdinalIgnoreCase) != -1);
                }
                else if (filter.Operator == FilterOperator.NotContains)
                {
                    return valueStr.IndexOf(filterValue, StringComparison.OrdinalIgnoreCase) == -1;
                }
                else if (filter.Operator == FilterOperator.StartsWith)
                {
                    return (valueStr.StartsWith(filterValue, StringComparison.OrdinalIgnoreCase));
                }
                else if (filter.Operator == FilterOperator.EndsWith)
                {
                    return (valueStr.EndsWith(filterValue, StringComparison.OrdinalIgnoreCase));
                }
                else if (filter.Operator == FilterOperator.GreaterThan)
                {
                    // Version.TryParse needs at least a major and minor part, so whole numbers
                    // skip the version path. For value "12" and filter "9", both parse as long and
                    // 12 > 9 gives true, where a string comparison would put "12" before "9". Text
                    // that is neither a version nor a number on both sides, such as "abc", drops
                    // to false.
                    if (Version.TryParse(valueStr, out var versionObj))
                    {
                        if (VersionRange.TryParse(filterValue, out var range))
                        {
                            return range.CompareTo(versionObj) > 0;
                        }
                        else
                        {
                            return versionObj.CompareToPartial(filterValue) > 0;
                        }
                    }
                    else if (long.TryParse(filterValue, out long filterNumber) && long.TryParse(valueStr, out long value2Number))
                    {
                        return value2Number > filterNumber;
                    }
                }
                else if (filter.Operator == FilterOperator.LessThan)
                {
                    // Same version-then-number order as GreaterThan, with the sign of the
                    // comparison reversed.
                    if (Version.TryParse(valueStr, out var versionObj))
                    {
                        if (VersionRange.TryParse(filterValue, out var range))
                        {
                            return range.CompareTo(versionObj) < 0;
                        }
                        else
                        {
                            return versionObj.CompareToPartial(filterValue) < 0;
                        }
                    }
                    else if (long.TryParse(filterValue, out long filterNumber) && long.TryParse(valueStr, out long value2Number))
                    {
                        return value2Number < filterNumber;
                    }
                }
                else if (filter.Operator == FilterOperator.GreaterThanOrEqual)
                {
                    // Same as GreaterThan, except a comparison result of zero also counts as a
                    // match.
                    if (Version.TryParse(valueStr, out var versionObj))
                    {
                        if (VersionRange.TryParse(filterValue, out var range))
                        {
                            return range.CompareTo(versionObj) >= 0;
                        }
                        else
                        {
                            return versionObj.CompareToPartial(filterValue) >= 0;
                        }
                    }
                    else if (long.TryParse(filterValue, out long filterNumber) && long.TryParse(valueStr, out long value2Number))
                    {
                        return value2Number >= filterNumber;
                    }
                }
                else if (filter.Operator == FilterOperator.LessThanOrEqual)
                {
                    // Same as LessThan, except a comparison result of zero also counts as a match.
                    if (Version.TryParse(valueStr, out var versionObj))
                    {
                        if (VersionRange.TryParse(filterValue, out var range))
                        {
                            return range.CompareTo(versionObj) <= 0;
                        }
                        else
                        {
                            return versionObj.CompareToPartial(filterValue) <= 0;
                        }
                    }
                    else if (long.TryParse(filterValue, out long filterNumber) && long.TryParse(valueStr, out long value2Number))
                    {
                        return value2Number <= filterNumber;
                    }
                }
            }

            // Reached by IsNull with a value present, by unknown operators, and by ordering
            // comparisons whose text is neither a version nor a long on both sides.
            return false;
        }

        /// <summary>
        /// Copies the API filter's fields into a new stored record and converts each attribute with
        /// Attribute.ToDataAttribute. The Settings cast throws InvalidCastException when the API
        /// object holds some other dictionary type, while null passes through unchanged.
        /// </summary>
        internal static Galdezo.Agent.DAL.Filter ToDalFilter(API.ServerAgent.V1.Filter filter)
        {
            var retFilter = new Galdezo.Agent.DAL.Filter()
            {
                ID = filter.ID,
                Type = filter.Type,
                Operator = filter.Operator,
                Settings = (Dictionary<string, object>)filter.Settings,
                Context = filter.Context,
                Value = filter.Value
            };

            foreach (var attr in filter.Attributes)
            {
                retFilter.Attributes.Add(Attribute.ToDataAttribute(attr));
            }
            return retFilter;
        }
    }
}
