/*
 * Holds the directory's meta block: terms-of-service and website links, and whether accounts need
 * an external account binding.
 */
using System;

using Galdezo.Json;

namespace Galdezo.Acme.Protocol
{
    [JsonObject]
    class DirectoryMeta
    {
        [JsonProperty]
        public Uri          termsOfService;

        [JsonProperty]
        public Uri          website;

        [JsonProperty]
        public bool         externalAccountRequired;
    }
}
