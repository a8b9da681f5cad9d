namespace Galdezo.API.Server.Common
{
    public static class Constants
    {
        // The API version the server answers with; the same stamp as Galdezo.API.Server.V2's VersionInfo.
        public const string VERSION_STRING = "4.2.3735.5913";
    }
}
