/// <summary>
/// Marks of the shortcuts the user host manages.
/// </summary>
internal static class AppIcons
{
    /// <summary>
    /// The description earlier versions gave the shortcuts they pinned.
    /// </summary>
    internal static readonly AppIcon GameExplorer = new AppIcon("Pinned by Galdezo");

    internal sealed class AppIcon(string name, object? tag = null)
    {
        internal string Name { get; } = name;
        internal object? Tag { get; } = tag;
    }
}
