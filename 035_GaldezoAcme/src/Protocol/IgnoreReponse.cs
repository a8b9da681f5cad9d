/*
 * Empty JSON object type with no mapped fields and a parameterless constructor.
 */
using Galdezo.Json;

namespace Galdezo.Acme.Protocol
{
    [JsonObject]
    class IgnoreReponse
    {
        public IgnoreReponse()
        {
        }
    }
}
