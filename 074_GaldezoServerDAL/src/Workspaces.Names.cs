namespace Galdezo.Server.DAL
{
    public static partial class Workspaces
    {
        private const string _key = Constants.CachePrefix + ".Workspaces";
        private const string _id = "@id";
        private const string _parent = "@parent";
        private const string _identity = "@identity";
        private const string _version = "@version";
        private const string _days = "@days";
    }
}
