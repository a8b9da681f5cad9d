namespace Galdezo.Satellite.BLL
{
    /// <summary>
    /// Whose authorization an entity checks: its own, and with Parent also its parent's.
    /// </summary>
    public enum AuthorizationType
    {
        None = 0,
        Self = 1,
        Parent = 2
    }
}
