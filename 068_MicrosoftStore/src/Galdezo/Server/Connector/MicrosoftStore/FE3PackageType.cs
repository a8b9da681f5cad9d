namespace Galdezo.Server.Connector.MicrosoftStore
{
    /// <summary>
    /// The MSPackageType the FE3 update service gives a package (Unknown when it names none that is known).
    /// </summary>
    public enum FE3PackageType
    {
        Unknown,
        None,
        AppX,
        XAP
    }
}
