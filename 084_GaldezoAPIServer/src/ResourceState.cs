namespace Galdezo.API.Server
{
    #region #enum:ResourceState
    /// <summary>
    /// #enum:ResourceState
    /// #type:enum
    /// #layout:standard
    /// #description:State of global resources
    /// #parent:Galdezo.API.Server.Model
    /// </summary>
    public enum ResourceState
    {
        /// <summary>Available</summary>
        Available,
        /// <summary>Disabled</summary>
        Disabled,
        /// <summary>NeedLicense</summary>
        NeedLicense,
    }
    #endregion
}
