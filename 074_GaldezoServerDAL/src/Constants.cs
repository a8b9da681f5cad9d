namespace Galdezo.Server.DAL
{
    internal static class Constants
    {
        /// <summary>Prefix of the cache scope keys of this assembly.</summary>
        internal const string CachePrefix = "Galdezo.Server.DAL";

        /// <summary>Schema of the context table.</summary>
        internal const string Schema = "[dbo]";
    }

    internal static class CacheKeys
    {
        internal const string ScheduledTask = Constants.CachePrefix + ".ScheduledTasks";
    }

    internal static class DataCategory
    {
        internal const string Actions = Constants.CachePrefix + ".Actions";
    }
}
