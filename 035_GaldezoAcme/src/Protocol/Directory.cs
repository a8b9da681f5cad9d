/*
 * Maps the ACME directory, the entry point whose URLs name the endpoints for nonces, accounts,
 * orders, key change and revocation, plus a meta block.
 */
using System;

using Galdezo.Json;

namespace Galdezo.Acme.Protocol
{
    [JsonObject]
    class Directory
    {
        [JsonProperty]
        public Uri              keyChange;

        [JsonProperty]
        public Uri              newNonce;
        
        [JsonProperty]
        public Uri              newAccount;

        [JsonProperty]
        public Uri              newOrder;

        [JsonProperty]
        public Uri              revokeCert;

        [JsonProperty]
        public DirectoryMeta    meta;
    }
}
