using Galdezo.Json;

namespace Galdezo.Agent.Shared
{
    [JsonObject(MemberSerialization.OptOut)]
    public class ExecuteResult
    {
        [JsonProperty(Ignore = IgnoreCondition.IfNull)]
        public ContextState State { get; set; }
    }
}
