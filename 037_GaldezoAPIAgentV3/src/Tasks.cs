namespace Galdezo.API.Agent.V3 {
  /// <summary>
  /// The task queue of an entity, addressed below the entity's path.
  /// </summary>
  public class Tasks {
    readonly string bd;

    internal Tasks(string entity) {
      bd = entity + "/tasks";
    }
  }
}
