/*
 * Serializable bundle of a user's session context, web session context and variable set, each null
 * until assigned.
 */
using Galdezo.Agent.Config;
using Galdezo.Json;

namespace Galdezo.Agent.Shared
{
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public sealed class UserSessionData
    {
        public UserSessionContext? Context { get; set; }
        [JsonProperty(Ignore = IgnoreCondition.Default)]
        public WebSessionContext? WebSession { get; set; }
        public VariableSet? Variables { get; set; }
    }
}
