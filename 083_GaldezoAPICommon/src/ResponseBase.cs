/*
 * Base for API responses whose fault field a FaultException can wrap.
 */
using Galdezo.Json;

namespace Galdezo.API.Common
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ResponseBase
    {
        [JsonProperty]
        public ResponseFault fault;
    }
}
