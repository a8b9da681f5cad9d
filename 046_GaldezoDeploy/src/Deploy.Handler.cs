/*
 * HandlerContext is an empty abstract base for per-handler context objects; opt-out serialization
 * means a subclass's public members are serialized by default.
 */
using Galdezo.API.Server.V2;
using Galdezo.Json;

namespace Galdezo.Deploy
{
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public abstract class HandlerContext
    {
        protected HandlerContext()
        {
        }
    }
}
