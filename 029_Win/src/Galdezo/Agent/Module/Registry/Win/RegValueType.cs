namespace Galdezo.Agent.Module.Registry.Win;

/// <summary>
///     The write type of a registry value
///     https://docs.microsoft.com/en-us/dotnet/framework/winforms/how-to-read-and-write-from-the-registry
/// </summary>
public enum RegValueType : int
{
    /// <summary>
    /// Apart from REG_LINK, these numbers match Microsoft.Win32.RegistryValueKind, so keep them
    /// unchanged.
    /// </summary>
    REG_NONE = -1, // No type
    REG_UNKNOWN = 0, // Unknown type
    REG_SZ = 1,
    REG_DWORD = 4,
    REG_QWORD = 11,
    REG_MULTI_SZ = 7,
    REG_EXPAND_SZ = 2,
    REG_BINARY = 3,
    REG_LINK = 6
}
