using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Server.Connector
{
    /// <summary>
    /// Represents a collection of actions.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public sealed class ActionSet
    {
        /// <summary>
        /// The identifier.
        /// </summary>
        [JsonProperty]
        public string ID { get; private set; }

        /// <summary>
        /// Gets or sets the display name of the collection.
        /// </summary>
        [JsonProperty(Ignore = Galdezo.Json.IgnoreCondition.WhenWriting)]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the collection.
        /// </summary>
        [JsonProperty(Ignore = Galdezo.Json.IgnoreCondition.WhenWriting)]
        public string Collection { get; set; }

        /// <summary>
        /// Gets or sets the value indicating the type to execute the collection.
        /// </summary>
        [JsonProperty]
        public ActionSetType Type { get; set; } = ActionSetType.Launch;

        /// <summary>
        /// Gets or sets the value indicating the frequency of the action when it should be executed.
        /// </summary>
        [JsonProperty]
        public ActionSetFrequency Frequency { get; set; }

        /// <summary>
        /// Gets or sets the value indicating synchronization mode.
        /// </summary>
        [JsonProperty]
        public ActionSetProcess Process { get; set; }

        [JsonProperty(Ignore = Galdezo.Json.IgnoreCondition.WhenReading)]
        public Filters Filters { get; private set; } = new Filters();

        [JsonProperty(Ignore = Galdezo.Json.IgnoreCondition.WhenReading)]
        public List<Action> Actions { get; private set; } = new List<Action>();

        [JsonProperty]
        public bool Enabled { get; set; } = true;

        private ActionSet()
        {
        }

        public ActionSet(string id)
        {
            ID = id ?? throw new System.ArgumentNullException(nameof(id));
        }
    }
}
