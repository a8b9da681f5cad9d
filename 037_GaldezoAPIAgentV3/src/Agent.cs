using Galdezo.API.Agent.V3.Model;

using System;
using Galdezo.Json;
using System.Collections.Generic;

namespace Galdezo.API.Agent.V3 {
  /// <summary>
  /// Your Galdezo agent containing all properties, commands and subobjects as defined by version 3.0
  /// of the API.
  /// </summary>
  public class Agent: Model.Entity<string> {
    /// <summary>
    /// Zone that hosts this agent
    /// </summary>
    [JsonProperty(Ignore = IgnoreCondition.Always)]
    public Zone Zone {
      get {
        var zone = Request.Get<Zone>("/v3.0/zone");
        zone.path = "/v3.0/zone";
        return zone;
      }
    }
        
    /// <summary>
    /// Agents tasks giving access to the complete queue for handling the actual state of the entity. 
    /// 
    /// (sub object)
    /// </summary>
    [JsonProperty(Ignore = IgnoreCondition.Always)]
    public Tasks Tasks => new Tasks(path);
        
    /// <summary>
    /// Launches the Galdezo Agent on the device. This will, Just like the icon on the home screen of
    /// touch based devices. open the Galdezo Portal.
    /// 
    /// (command)
    /// </summary>
    public void Launcher(bool show = true) => Request.Action(path + "/launcher", new Dictionary<string, object>() { { "show", show } });
        
  }
}
