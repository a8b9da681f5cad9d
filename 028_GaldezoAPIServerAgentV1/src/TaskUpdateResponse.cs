/*
 * Reply for one task update, giving the task's ID and a State value.
 */
using Galdezo.Json;
using System;

namespace Galdezo.API.ServerAgent.V1
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class TaskUpdateResponse
    {
        [JsonProperty]
        public Guid ID { get; set; }

        [JsonProperty]
        public int State { get; set; }
    }
}
