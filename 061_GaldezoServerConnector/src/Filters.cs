/*
 * Groups filters into two levels. Filters holds a set operator and a list of FilterSet objects,
 * and each FilterSet holds an identifier and its own list of Filter objects. Both lists start
 * empty and are marked to be ignored when reading JSON.
 */
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Server.Connector
{
    [JsonObject(MemberSerialization.OptOut)]
    public sealed class Filters
    {
        [JsonProperty]
        public FilterSetOperator Operator { get; set; }

        [JsonProperty(Ignore = Galdezo.Json.IgnoreCondition.WhenReading)]
        public List<FilterSet> Sets { get; private set; } = new List<FilterSet>();
    }

    [JsonObject(MemberSerialization.OptOut)]
    public sealed class FilterSet
    {
        [JsonProperty]
        public string ID { get; private set; }

        [JsonProperty(Ignore = Galdezo.Json.IgnoreCondition.WhenReading)]
        public List<Filter> Filters { get; private set; } = new List<Filter>();

        /// <summary>
        /// Because this constructor is private, code outside the class must use the public
        /// constructor, which rejects a null id.
        /// </summary>
        private FilterSet()
        {
        }

        /// <summary>
        /// Initializes a new <see cref="FilterSet"/> object.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="id"/> is null.</exception>
        public FilterSet(string id)
        {
            ID = id ?? throw new System.ArgumentNullException(nameof(id));
        }
    }
}
