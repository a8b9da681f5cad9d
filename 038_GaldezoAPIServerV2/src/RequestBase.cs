/*
 * Empty abstract base for request bodies; its protected constructor lets only subclasses create
 * one.
 */
using Galdezo.Json;

namespace Galdezo.API.Server.V2
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public abstract class RequestBase
    {
        protected RequestBase()
        {
        }
    }
}
