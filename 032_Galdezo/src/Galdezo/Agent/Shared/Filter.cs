/*
 * A serializable description of a filter: its id, type name, operator, optional value, evaluation
 * context, free-form settings and attributes. Only the marked properties are serialized, and an
 * empty value or null dictionaries are left out.
 */
using Galdezo.Json;

namespace Galdezo.Agent.Shared
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Filter 
    {
        [JsonProperty]
        public virtual Guid ID { get; protected set; }

        [JsonProperty]
        public virtual string Type { get; protected set; }

        [JsonProperty]
        public virtual FilterOperator Operator { get; protected set; }

        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
        public virtual string? Value { get; protected set; }

        [JsonProperty]
        public virtual FilterContext Context { get; protected set; }

        /// <summary>
        /// FilterHandler deserializes these settings into its typed data.
        /// </summary>
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public virtual Dictionary<string, object?> Settings { get; protected set; } = new();

        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public Dictionary<string, Attribute> Attributes { get; private set; } = new();
    }
}
