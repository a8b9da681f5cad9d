namespace Galdezo.API.Server
{
    #region #enum:RequestResult
    /// <summary>
    /// #enum:RequestResult
    /// #type:enum
    /// #layout:standard
    /// #description:Result of package request
    /// #parent:Galdezo.API.Server.Model
    /// </summary>
    public enum RequestResult
    {
        /// <summary>OK</summary>
        OK,
        /// <summary>Blocked</summary>
        Blocked,
        /// <summary>Unavailable</summary>
        Unavailable,
        /// <summary>Failed</summary>
        Failed,
        /// <summary>Unauthorized</summary>
        Unauthorized,
    }
    #endregion
}
