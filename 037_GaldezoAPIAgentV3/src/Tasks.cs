namespace Galdezo.API.Agent.V3 {
  /// <summary>
  /// The task queue of an entity, addressed below the entity's path.
  /// </summary>
  public class Tasks {
    readonly string path;

    internal Tasks(string entity) {
      path = entity + "/tasks";
    }
  }
}
