namespace Galdezo.Agent.Shared.Helper;

/// <summary>
/// Names of the action attributes handlers read (<see cref="Action.Attributes"/>).
/// </summary>
public static class Attributes
{
    /// <summary>The attribute that links the credential an action runs with.</summary>
    public const string Credential = "Credential";
}
