/*
 * JSON-mapped content server entry: the uri is marked required, while auth, signature and a
 * priority that defaults to 100 are optional.
 */
using System;

namespace Galdezo.Agent.BLL
{
  [Galdezo.Json.JsonObject]
  public sealed class AgentContentServer
  {
    [Galdezo.Json.JsonProperty(Required = true)]
    public String uri;
    [Galdezo.Json.JsonProperty]
    public AgentContentServerAuth auth;
    [Galdezo.Json.JsonProperty]
    public String signature;
    [Galdezo.Json.JsonProperty]
    public Int32 priority = 100;
  }
}
