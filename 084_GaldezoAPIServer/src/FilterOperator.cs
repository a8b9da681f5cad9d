namespace Galdezo.API.Server
{
    #region #enum:FilterOperator
    /// <summary>
    /// #enum:FilterOperator
    /// #type:enum
    /// #layout:standard
    /// #description:Filter operator
    /// #parent:Galdezo.API.Server.Model
    /// </summary>
    public enum FilterOperator
    {
        /// <summary>Equal</summary>
        Equal,
        /// <summary>NotEqual</summary>
        NotEqual,
        /// <summary>Contains</summary>
        Contains,
        /// <summary>NotContains</summary>
        NotContains,
        /// <summary>StartsWith</summary>
        StartsWith,
        /// <summary>EndsWith</summary>
        EndsWith,
        /// <summary>GreaterThan</summary>
        GreaterThan,
        /// <summary>LessThan</summary>
        LessThan,
    }
    #endregion
}
