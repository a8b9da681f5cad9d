using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Server.Connector
{
    [JsonObject(MemberSerialization.OptOut)]
    public sealed class Action
    {
        /// <summary>
        /// The identifier.
        /// </summary>
        [JsonProperty]
        public string ID { get; private set; }

        /// <summary>
        /// The name.
        /// </summary>
        [JsonProperty]
        public string Name { get; private set; }

        /// <summary>
        /// Gets the type.
        /// </summary>
        [JsonProperty]
        public string Type { get; private set; }

        /// <summary>
        /// Gets the filters.
        /// </summary>
        [JsonProperty(Ignore = Galdezo.Json.IgnoreCondition.WhenWriting)]
        public Filters Filters { get; private set; } = new Filters();

        [JsonProperty]
        public ActionContext Context { get; set; }

        [JsonProperty]
        public bool IgnoreError { get; set; }

        /// <summary>
        /// Gets or sets the settings.
        /// </summary>
        [JsonProperty(Ignore = Galdezo.Json.IgnoreCondition.WhenReading)]
        public Dictionary<string, object> Settings { get; set; }

        /// <summary>
        /// Gets the attributes.
        /// </summary>
        [JsonProperty(Ignore = Galdezo.Json.IgnoreCondition.WhenReading)]
        public List<Attribute> Attributes { get; private set; } = new List<Attribute>();

        /// <summary>
        /// Is the action enabled.
        /// </summary>
        [JsonProperty]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Initalizes a new <see cref="Action"/> from JSON.
        /// </summary>
        private Action()
        {
        }

        /// <summary>
        /// Initializes a new <see cref="Action"/>.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="name">The name.</param>
        /// <param name="type">The type.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="id"/>, <paramref name="name"/>, or <paramref name="type"/> is null.</exception>
        public Action(string id, string name, string type)
        {
            ID = id ?? throw new System.ArgumentNullException(nameof(id));
            Name = name ?? throw new System.ArgumentNullException(nameof(name));
            Type = type ?? throw new System.ArgumentNullException(nameof(type));
        }
    }
}
