using Galdezo.JSON;

namespace Galdezo.API.Common
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ResponseBase
    {
        [JsonProperty]
        public ResponseFault fault;
    }
}
