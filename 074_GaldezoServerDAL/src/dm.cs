namespace Galdezo.Server.DAL
{
    /// <summary>
    /// String helper of the hidden queries (Tasks, Policies, PackageSnapshots): hands the hidden
    /// value on as it is.
    /// </summary>
    internal static class dm
    {
        internal static string cbd(string value, int key) => value;
    }
}
