namespace Galdezo.API.Common
{
    public static class ApiConstants
    {
        public const string APPLICATIONJSON = "application/json";
        public const string APPLICATIONOCTETSTREAM = "application/octet-stream";
        public const string BOUNDARYPREFEX = "boundary";
        public const string CRLFPREFEX = "\r\n";
        public const string CRLF = "\r\n";
    }

    public enum CallType
    {
        GET,
        POST
    }
}
