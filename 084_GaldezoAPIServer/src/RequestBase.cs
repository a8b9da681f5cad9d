using Galdezo.API.Common;
using Galdezo.JSON;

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
