namespace Galdezo.Server.Resources
{
    /// <summary>
    /// Keys of the compliance commands. Their SQL lives in a resource table that is not in the
    /// repo; <see cref="Assembly.Command"/> hands the key on as it is.
    /// </summary>
    internal static class Commands
    {
        internal const string COMPLIANCE_DEVICECOLLECTIONMEMBERS_ADD = nameof(COMPLIANCE_DEVICECOLLECTIONMEMBERS_ADD);
        internal const string COMPLIANCE_DEVICECOLLECTIONMEMBERS_LIST = nameof(COMPLIANCE_DEVICECOLLECTIONMEMBERS_LIST);
        internal const string COMPLIANCE_DEVICECOLLECTIONMEMBERS_RESOLVE = nameof(COMPLIANCE_DEVICECOLLECTIONMEMBERS_RESOLVE);
        internal const string COMPLIANCE_DEVICECOLLECTIONMEMBERS_SYNCHRONIZE = nameof(COMPLIANCE_DEVICECOLLECTIONMEMBERS_SYNCHRONIZE);
        internal const string COMPLIANCE_DEVICECOLLECTIONMEMBERS_REMOVE = nameof(COMPLIANCE_DEVICECOLLECTIONMEMBERS_REMOVE);
    }

    internal static class Assembly
    {
        internal static string Command(string name) => name;
    }
}
