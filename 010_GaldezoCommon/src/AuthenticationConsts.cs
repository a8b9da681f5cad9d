namespace Galdezo.Common.Authentication
{
    /// <summary>
    /// Names shared by the access checks.
    /// </summary>
    public static class Consts
    {
        public static class Scopes
        {
            /// <summary>Reading an object.</summary>
            public const string Get = "get";
        }
    }
}
