using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.API.Server.V2.Common
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Variable
    {
        [JsonProperty]
        public string Key;
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public string Value;
        [JsonProperty(Ignore = IgnoreCondition.IfDefaultValue)]
        public bool sensitive;
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public string path;
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public Entity link;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class VariableSet
    {
        [JsonProperty]
        public List<Variable> variables = new List<Variable>();
    }
}
