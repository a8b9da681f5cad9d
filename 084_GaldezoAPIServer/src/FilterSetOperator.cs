namespace Galdezo.API.Server
{
    #region #enum:FilterSetOperator
    /// <summary>
    /// #enum:FilterSetOperator
    /// #type:enum
    /// #layout:standard
    /// #description:Filter Set operator
    /// #parent:Galdezo.API.Server.Model
    /// </summary>
    public enum FilterSetOperator
    {
        /// <summary>And</summary>
        And,
        /// <summary>Or</summary>
        Or,
    }
    #endregion
}
