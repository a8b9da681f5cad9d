namespace Galdezo.Agent.Shared;

/// <summary>
/// Defines the white space trim methodology of an environment variable value.
/// </summary>
public enum VariableTrim
{
    /// <summary>
    /// By default, the result is trimmed.
    /// </summary>
    None = 0,

    /// <summary>
    /// Explicitly trimmed the result.
    /// </summary>
    Trim = 1,

    /// <summary>
    /// Only trims the white space at the start of the value.
    /// </summary>
    TrimStart = 2,

    /// <summary>
    /// Only trims the white space at the end of the value.
    /// </summary>
    TrimEnd = 3
}
