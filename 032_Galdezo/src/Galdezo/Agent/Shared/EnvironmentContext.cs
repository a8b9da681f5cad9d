using Galdezo.Json;

namespace Galdezo.Agent.Shared
{
    [JsonObject(MemberSerialization.OptIn)]
    public class EnvironmentContext
    {
        [JsonProperty(Ignore = IgnoreCondition.IfNull)]
        public ZoneContext Zone { get; protected set; } = null;
        [JsonProperty(Ignore = IgnoreCondition.IfNull)]
        public ProcessContext Process { get; protected set; } = null;
        [JsonProperty(Ignore = IgnoreCondition.IfNull)]
        public WebSessionContext WebSession { get; protected set; } = null;
        [JsonProperty(Ignore = IgnoreCondition.IfNull)]
        public UserSessionContext UserSession { get; protected set; } = null;
        [JsonProperty(Ignore = IgnoreCondition.Always)]
        public IUserHost UserHost { get; protected set; } = null;
        [JsonProperty]
        public VariableSet Variables { get; protected set; }
    }
}
