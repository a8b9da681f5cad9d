using Galdezo.Json;

namespace Galdezo.Server.Connector
{
    /// <summary>
    /// A variable of a <see cref="PackageVersion"/>.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public sealed class Variable
    {
        [JsonProperty]
        public string ID { get; private set; }

        [JsonProperty]
        public VariableType Type { get; private set; }

        [JsonProperty]
        public bool Sensitive { get; set; }

        [JsonProperty]
        public string Value { get; set; }

        private Variable()
        {
        }

        public Variable(string id, VariableType type)
        {
            ID = id;
            Type = type;
        }
    }
}
