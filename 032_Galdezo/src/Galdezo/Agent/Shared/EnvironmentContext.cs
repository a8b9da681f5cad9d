/*
 * Optional zone, process, web session and user session contexts plus a variable set, serialized
 * for the environment an execution runs in. Setters are protected, so only derived types fill
 * them.
 */
using Galdezo.Json;

namespace Galdezo.Agent.Shared
{
    [JsonObject(MemberSerialization.OptIn)]
    public class EnvironmentContext
    {
        /// <summary>
        /// Each context property is omitted from the JSON while null.
        /// </summary>
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public ZoneContext Zone { get; protected set; } = null;
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public ProcessContext Process { get; protected set; } = null;
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public WebSessionContext WebSession { get; protected set; } = null;
        [JsonProperty(Ignore = IgnoreCondition.WhenNull)]
        public UserSessionContext UserSession { get; protected set; } = null;
        /// <summary>
        /// The user host is never serialized.
        /// </summary>
        [JsonProperty(Ignore = IgnoreCondition.Always)]
        public IUserHost UserHost { get; protected set; } = null;
        [JsonProperty]
        public VariableSet Variables { get; protected set; }
    }
}
