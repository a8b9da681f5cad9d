/*
 * Serializable agent payload holding a configuration zone, which starts as a new ConfigZone rather
 * than null.
 */
using static Galdezo.Agent.Config.Configuration;
using Galdezo.Json;

namespace Galdezo.Agent.Shared
{
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public sealed class AgentData
    {
		[JsonProperty(Ignore = IgnoreCondition.Default)]
		public ConfigZone Configuration { get; set; } = new ConfigZone();
	}
}
