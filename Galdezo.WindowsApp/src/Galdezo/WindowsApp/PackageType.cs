namespace Galdezo.WindowsApp
{
    /// <summary>
    /// The Type of a package listed in a bundle manifest.
    /// </summary>
    public enum PackageType
    {
        Application,
        Resource
    }
}
