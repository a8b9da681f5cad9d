namespace Galdezo.Agent.BLL;

/// <summary>The agent's error texts.</summary>
internal static class Resourcen
{
    internal const string Picture_AppID_Invalid = "The entity to add is not new.";
}
