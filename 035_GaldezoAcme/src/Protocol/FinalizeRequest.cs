/*
 * Request body that finalizes an ACME order with a CSR string.
 */
using Galdezo.Json;

namespace Galdezo.Acme.Protocol
{
    [JsonObject]
    class FinalizeRequest
    {
        [JsonProperty]
        public string       csr;
    }
}
