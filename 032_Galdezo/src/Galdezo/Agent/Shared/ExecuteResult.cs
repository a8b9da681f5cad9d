/*
 * Execution result whose optional state is left out of the JSON when null.
 */
using Galdezo.Json;

namespace Galdezo.Agent.Shared
{
    [JsonObject(MemberSerialization.OptOut)]
    public class ExecuteResult
    {
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public ContextState State { get; set; }
    }
}
