namespace Galdezo.Server.Connector
{
    /// <summary>
    /// The software stage an <see cref="Entitlement"/> presents to the user.
    /// </summary>
    public enum PackageStageType
    {
        Development,
        Test,
        Acceptance,
        Production
    }
}
