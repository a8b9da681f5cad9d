/// <summary>
/// Texts of the user host's prompts and messages.
/// </summary>
internal static class Strings
{
    internal const string Warning = "Warning";
    internal const string TrustThisSourceAlt1 = "Do you trust this source?";
    internal const string TrustThisSourceAlt2 = "\nOnly a trusted source may manage this device.";
    internal const string ErrorStoringConfig = "Failed to store the user host configuration.";
}
