/*
 * Selects whether a font is copied for the device or the user.
 */
namespace Galdezo.Agent.Module.FileSystem;

public enum FontContext
{
    Device,
    User
}
