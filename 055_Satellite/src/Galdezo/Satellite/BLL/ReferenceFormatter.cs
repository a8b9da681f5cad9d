namespace Galdezo.Satellite.BLL
{
  /// <summary>
  /// Resolves the references in a connector's settings, which the primary server writes for the zone (scope)
  /// and this satellite (key). Values that the primary server has encrypted ("//…") need its key material,
  /// which is hidden from the first commit: they are handed on as they are.
  /// </summary>
  internal static class ReferenceFormatter
  {
    internal static object Resolve(System.Guid scope, System.Guid key, string value)
    {
      return value;
    }
  }
}
