/*
 * Wraps the replies to task updates; the private setter means callers add to the list created
 * here.
 */
using Galdezo.Json;
using System.Collections.Generic;

namespace Galdezo.API.ServerAgent.V1
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class TaskResponse
    {
        [JsonProperty(Ignore = IgnoreCondition.WhenEmpty)]
        public List<TaskUpdateResponse> Updates { get; private set; } = new List<TaskUpdateResponse>();
    }
}
