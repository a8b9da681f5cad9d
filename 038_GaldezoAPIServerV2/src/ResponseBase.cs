/*
 * Base type of every parsed reply, because SendAndParse casts to it and throws whenever fault is
 * set.
 */
using Galdezo.Json;

namespace Galdezo.API.Server.V2
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ResponseBase
    {
        [JsonProperty]
        public ResponseFault fault;
    }
}
