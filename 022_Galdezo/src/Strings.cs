/// <summary>
/// Texts of the user host's prompts and messages. Their resource is not in the tree: each hands on its key.
/// </summary>
internal static class Strings
{
    internal const string Warning = nameof(Warning);
    internal const string TrustThisSourceAlt1 = nameof(TrustThisSourceAlt1);
    internal const string TrustThisSourceAlt2 = nameof(TrustThisSourceAlt2);
    internal const string ErrorStoringConfig = nameof(ErrorStoringConfig);
}
