namespace Galdezo.Agent.BLL;

/// <summary>The agent's error texts. Their resource is not in the tree: each hands on its key.</summary>
internal static class Resourcen
{
    internal const string Picture_AppID_Invalid = nameof(Picture_AppID_Invalid);
}
