/*
 * Empty abstract base that marks request contracts for opt-in JSON serialization.
 */
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public abstract class RequestBase
    {
        protected RequestBase()
        {
        }
    }
}
