/*
 * One update for the task with ID: its new State and Progress and an optional result dictionary.
 * No Name is given, so wire names follow the serializer's default.
 */
using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.API.ServerAgent.V1
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class TaskUpdateRequest
    {
        [JsonProperty]
        public Guid ID { get; set; }

        [JsonProperty]
        public int State { get; set; }

        [JsonProperty]
        public int Progress { get; set; }

        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
        public Dictionary<string, object> Result { get; set; }
    }
}
