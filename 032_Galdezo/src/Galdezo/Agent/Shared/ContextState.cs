/*
 * Empty base type for context state that derived types extend.
 */
using Galdezo.Json;

namespace Galdezo.Agent.Shared
{
    [JsonDerivedAny]
    [JsonObject(MemberSerialization.OptOut)]
    public class ContextState
    {
    }
}
