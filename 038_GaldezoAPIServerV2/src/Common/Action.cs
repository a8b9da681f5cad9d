/*
 * Describes one action in the JSON exchanged with the server. All eight public fields are opted
 * in, so each one is serialized and deserialized, and ActionSet holds these in its actions list.
 */
using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.API.Server.V2.Common
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Action
    {
        [JsonProperty]
        public Guid actionId;
        [JsonProperty]
        public ActionContext context;
        [JsonProperty]
        public string data;
        [JsonProperty]
        public Filters filters;
        [JsonProperty]
        public bool ignoreError;
        [JsonProperty]
        public string name;
        [JsonProperty]
        public string type;
        [JsonProperty]
        public List<EntityAttribute> attributes;
    }
}
