namespace Galdezo.Server.PowerShell.Internal
{
    /// <summary>
    /// Hands the module's hidden strings on as they are.
    /// </summary>
    internal static class StringTable
    {
        internal static string Get(string value, int key)
        {
            return value;
        }
    }
}
