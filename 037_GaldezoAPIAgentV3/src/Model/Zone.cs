using System;

namespace Galdezo.API.Agent.V3.Model {
  /// <summary>
  /// Zone that hosts the agent.
  /// </summary>
  public class Zone : Entity<Guid> {
  }
}
