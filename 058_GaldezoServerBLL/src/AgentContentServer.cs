/*
 * JSON description of a content server: a required uri, optional auth, and a priority that starts
 * at 100.
 */
using System;

namespace Galdezo.Server.BLL
{
    using Galdezo.Json;

    [JsonObject]
    public class AgentContentServer
    {
        #region Fields

        [JsonProperty(Required = true)]
        public String uri;

        [JsonProperty]
        public AgentContentServerAuth auth;

        [JsonProperty]
        public int priority = 100;

        #endregion
    }
}
