/*
 * Defines one filter entry that holds an identifier, a type, an operator, a value, a context,
 * settings and attributes, serialized through Galdezo.Json attributes. Code must use the public
 * constructor, which requires a non-null identifier and type; the private parameterless
 * constructor is left for deserialization.
 */
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Server.Connector
{
    [JsonObject(MemberSerialization.OptOut)]
    public sealed class Filter
    {
        [JsonProperty]
        public string ID { get; private set; }

        [JsonProperty]
        public string Type { get; private set; }

        [JsonProperty]
        public FilterOperator Operator { get; set; }

        /// <summary>
        /// Value is marked to be ignored when writing, so it can be read from JSON but is not
        /// emitted.
        /// </summary>
        [JsonProperty(Ignore = Galdezo.Json.IgnoreCondition.WhenWriting)]
        public string Value { get; set; }

        [JsonProperty]
        public FilterContext Context { get; set; }

        [JsonProperty(Ignore = Galdezo.Json.IgnoreCondition.WhenWriting)]
        public Dictionary<string, object> Settings { get; set; }

        /// <summary>
        /// Get-only and created empty, so it is never null; it is marked to be ignored when
        /// reading, so it is only emitted.
        /// </summary>
        [JsonProperty(Ignore = Galdezo.Json.IgnoreCondition.WhenReading)]
        public List<Attribute> Attributes { get; } = new List<Attribute>();

        private Filter()
        {
        }

        /// <summary>
        /// Initializes a new <see cref="Filter"/>.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="type">The type.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="id"/> or <paramref name="type"/> is null.</exception>
        public Filter(string id, string type)
        {
            // A null id throws ArgumentNullException before Type is assigned.
            ID = id ?? throw new System.ArgumentNullException(nameof(id));
            Type = type ?? throw new System.ArgumentNullException(nameof(type));
        }
    }
}
