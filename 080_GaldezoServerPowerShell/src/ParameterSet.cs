namespace Galdezo.Server.PowerShell
{
    /// <summary>
    /// Names of the parameter sets shared by the Get cmdlets.
    /// </summary>
    internal static class ParameterSet
    {
        internal const string None = "None";
        internal const string ID = "ID";
        internal const string Name = "Name";
        internal const string Search = "Search";
        internal const string Reference = "Reference";
        internal const string Primary = "Primary";
        internal const string Context = "Context";
        internal const string Snapshot = "Snapshot";
    }
}
