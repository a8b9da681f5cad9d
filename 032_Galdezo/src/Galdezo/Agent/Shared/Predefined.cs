namespace Galdezo.Agent.Shared;

/// <summary>
/// Names the agent components agree on.
/// </summary>
public static class Predefined
{
    /// <summary>
    /// Extensions of the macOS bundles that are directories.
    /// </summary>
    public static class KnownDirectoryExtensions
    {
        public const string AppBundle = ".app";
        public const string PkgInfo = ".pkg";
    }
}
