namespace Galdezo.Agent.Shared;

/// <summary>
/// Describes a shortcut API with maximum Windows support.
/// </summary>
public interface IShortcut
{
    /// <summary>
    /// Each setter maps onto the matching IShellLinkNative setter. Icon holds a location string.
    /// </summary>
    string Path             { get; set; }
    string Description      { get; set; }
    string WorkingDirectory { get; set; }
    string Arguments        { get; set; }
    string Icon             { get; set; }

    /// <summary>
    /// The target defaults to Custom, which saves to the given filename as is.
    /// </summary>
    void Save(string filename, PinTarget target = PinTarget.Custom);
}
