/*
 * Wraps a list of task updates; the list starts empty and, unlike in TaskResponse, can be replaced
 * whole.
 */
using Galdezo.Json;
using System.Collections.Generic;

namespace Galdezo.API.ServerAgent.V1
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class TaskRequest
    {
        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
        public List<TaskUpdateRequest> Updates { get; set; } = new List<TaskUpdateRequest>();
    }
}
