using System.Collections.Generic;
using System.Linq;
using Galdezo.Json;

namespace Galdezo.Server.Connector
{
    /// <summary>
    /// A page of resources listed by a connector.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public sealed class ResultSet
    {
        /// <summary>
        /// Gets the number of resources that match the query, all pages together.
        /// </summary>
        [JsonProperty]
        public int Count { get; private set; }

        /// <summary>
        /// Gets the resources of this page.
        /// </summary>
        [JsonProperty]
        public List<Resource> Resources { get; private set; } = new List<Resource>();

        public ResultSet()
        {
        }

        public ResultSet(IEnumerable<Resource> resources)
        {
            Resources = resources.ToList();
            Count = Resources.Count;
        }

        public ResultSet(int count, IEnumerable<Resource> resources)
        {
            Resources = resources.ToList();
            Count = count;
        }
    }
}
