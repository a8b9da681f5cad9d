namespace Galdezo.Server.PowerShell
{
    /// <summary>
    /// Size in pixels New-GaldezoContent -Resize asks the server to scale an uploaded image to (the server's "size" query).
    /// </summary>
    internal static class ContentCreateFlags
    {
        internal const int Resize = 256;
    }
}
