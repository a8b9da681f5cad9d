/*
 * Compares a runtime value taken from the request context against the stored Value using the
 * stored Operator. Evaluate chooses that value from Type: the environment context IDs, the request
 * language, the platform ID, or the literal "False". Match then compares it as a version, as a
 * 64-bit integer or as case-insensitive text, or checks membership when the value is a list of
 * strings. Settings lives as a dictionary in memory and as JSON text in the data object; it is
 * deserialized only when built from data in the New state, and written back on every commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Rest;
using DFilter = Galdezo.Server.DAL.Filter;
using DFilters = Galdezo.Server.DAL.Filters;

namespace Galdezo.Server.BLL
{
    public class Filter : Entity<Guid, DFilter>, IEntity
    {
        /// <summary>
        /// Deserialized form of data.Settings; changes reach storage only when InternalCommit
        /// serializes it, and a null dictionary stores null.
        /// </summary>
        private Dictionary<String, Object> settings;

        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

        /// <summary>
        /// Readable and settable only at creation, so a filter's kind is fixed once created;
        /// Evaluate treats any unrecognized kind as non-matching.
        /// </summary>
        [RestProperty(Required = true, Nullable = false, Access = RestPropertyAccessFlags.Read | RestPropertyAccessFlags.Create)]
        public String Type
        {
            get => data.Type;
            set => data.Type = value;
        }

        [RestProperty]
        public String Value
        {
            get => data.Value;
            set => data.Value = value;
        }

        [RestProperty]
        public FilterOperator Operator
        {
            // Stored as a byte, so any byte casts to FilterOperator; a value with no case in Match
            // reaches its default branch and returns false.
            get => (FilterOperator)data.Operator;
            set => data.Operator = (Byte)value;
        }

        [RestProperty]
        public Dictionary<String, Object> Settings
        {
            get => settings;
            set => settings = value;
        }

        /// <summary>
        /// The parent set is looked up through the current context's Elevated value, which is
        /// passed as null when there is no current context.
        /// </summary>
        public override IEntity Parent => Entities.Get<FilterSet>(EnvironmentContext.Current?.Elevated, data.Parent);
        internal Guid ParentID
        {
            get => data.Parent;
            set => data.Parent = value;
        }

        [RestProperty]
        public EntityAttributes Attributes => EntityAttributes.Instance(data.ID);

        public Filter() : base(new DFilter())
        {
        }
        internal Filter(DFilter data) : base(data)
        {
            if (data.ObjectState == DataObjectState.New)
            {
                Initialize();
            }
        }
        private void Initialize()
        {
            // A missing or empty string gives null Settings, and JSON that does not deserialize to
            // a dictionary also gives null through the as cast.
            Settings =  !String.IsNullOrEmpty(data.Settings) ? JsonSerializer.FromString(data.Settings) as Dictionary<String, Object> : null;
        }

        protected override void InternalDelete(EnvironmentContext context)
        {
            if (!Authorized(context, Rights.Remove))
            {
                throw new RestAccessDeniedException();
            }
            try
            {
                DFilters.Remove(data.ID);
            }
            catch (DalException ex)
            {
                // A reference violation is turned into a REST error for the client; any other
                // data-layer failure is rethrown unchanged.
                if (ex is DalReferencedException)
                {
                    throw new RestResourceReferencedException("The filter is referenced by another resource.");
                }
                else
                {
                    throw;
                }
            }
        }

        protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state)
        {
            // Creating a filter needs Add rights, while updating an existing one needs Manage
            // rights.
            if (!Authorized(context, state == DataObjectState.New ? Rights.Add : Rights.Manage))
            {
                throw new RestAccessDeniedException();
            }
            // Serialized before the write so the stored JSON matches the in-memory dictionary.
            data.Settings = Settings == null ? null : JsonSerializer.ToString(Settings);
            if (state == DataObjectState.New)
            {
                DFilters.Add(this.data);
            }
            else
            {
                DFilters.Modify(this.data);
            }
        }

        /// <summary>
        /// Returns false for null and for any value that is neither a string nor a sequence of
        /// strings.
        /// </summary>
        private Boolean Match(Object value)
        {
            if (value == null)
            {
                return false;
            }
            if (value is String s)
            {
                switch (Operator)
                {
                    case FilterOperator.Equal:
                        // A value that parses as a Version (at least major.minor, e.g. "2.10") is
                        // compared with CompareToPartial against Value rather than as text; any
                        // other string is compared ordinally, ignoring case.
                        return Version.TryParse(s, out var r0) ? r0.CompareToPartial(Value) == 0 : String.Equals(s, Value, StringComparison.OrdinalIgnoreCase);
                    case FilterOperator.NotEqual:
                        return Version.TryParse(s, out var r1) ? r1.CompareToPartial(Value) != 0 : !String.Equals(s, Value, StringComparison.OrdinalIgnoreCase);
                    case FilterOperator.Contains:
                        return s.IndexOf(Value, StringComparison.OrdinalIgnoreCase) != -1;
                    case FilterOperator.NotContains:
                        return s.IndexOf(Value, StringComparison.OrdinalIgnoreCase) == -1;
                    case FilterOperator.StartsWith:
                        return s.StartsWith(Value, StringComparison.OrdinalIgnoreCase);
                    case FilterOperator.EndsWith:
                        return s.EndsWith(Value, StringComparison.OrdinalIgnoreCase);
                    case FilterOperator.GreaterThan:
                        // Ordering works only on versions or 64-bit integers. For s = "5" and
                        // Value = "3", Version.TryParse fails because a single number is not a
                        // Version, both strings parse as Int64, and 5 > 3 gives true; text that is
                        // neither gives false.
                        if (Version.TryParse(s, out var r2))
                        {
                            return r2.CompareToPartial(Value) > 0;
                        }
                        return Int64.TryParse(Value, out var d0) && Int64.TryParse(s, out var d1) && d1 > d0;
                    case FilterOperator.LessThan:
                        if (Version.TryParse(s, out var r3))
                        {
                            return r3.CompareToPartial(Value) < 0;
                        }
                        return Int64.TryParse(Value, out var d2) && Int64.TryParse(s, out var d3) && d3 < d2;
                    default:
                        return false;
                }
            }
            else if (value is IEnumerable<String> es)
            {
                // For a list, a match means any element equals Value, ignoring case. Contains
                // behaves like Equal and NotContains like NotEqual, while the prefix, suffix and
                // ordering operators fall through to false.
                Boolean equal = false;
                foreach (var e in es)
                {
                    if (String.Equals(e, Value, StringComparison.OrdinalIgnoreCase))
                    {
                        equal = true;
                        break;
                    }
                }
                if (Operator == FilterOperator.Equal || Operator == FilterOperator.Contains)
                {
                    return equal;
                }
                else if (Operator == FilterOperator.NotEqual || Operator == FilterOperator.NotContains)
                {
                    return !equal;
                }
            }
            return false;
        }
        internal Boolean Evaluate(EnvironmentContext context, CacheBehavior behavior)
        {
            object variable = "";
            try
            {
                // The "false" type yields the string "False", so it matches only when compared
                // with that text, e.g. Equal with Value "false".
                if (String.Equals(data.Type, "false", StringComparison.OrdinalIgnoreCase))
                {
                    variable = false.ToString();
                }
                else if (String.Equals(data.Type, "environment", StringComparison.OrdinalIgnoreCase))
                {
                    // With no Settings, no context_all key, or a true context_all, only the
                    // primary context ID is used, or an empty string when there is none. A false
                    // context_all switches to a list of every context ID, which Match checks by
                    // membership.
                    if (Settings == null || !Settings.TryGetValue("context_all", out var all) || Convert.ToBoolean(all))
                    {
                        variable = context.PrimaryContext?.ID.ToString() ?? "";
                    }
                    else
                    {
                        var def = new List<String>();
                        foreach (var c in context.Contexts)
                        {
                            def.Add(c.ID.ToString());
                        }
                        variable = def;
                    }
                }
                else if (String.Equals(data.Type, "language", StringComparison.OrdinalIgnoreCase))
                {
                    // A missing language becomes "0" so the comparison still runs on a string.
                    variable = context.Request.Language ?? "0";
                }
                else if (String.Equals(data.Type, "platform", StringComparison.OrdinalIgnoreCase))
                {
                    // Match handles only strings and string sequences, so a PlatformID of any
                    // other type makes the filter false.
                    variable = context.Request.PlatformID;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                // Any exception while reading the context, such as a missing Request, makes this
                // filter non-matching instead of failing the whole evaluation.
                return false;
            }
            return Match(variable);
        }
    }
}
