namespace Galdezo.API.Server
{
    #region #enum:LicenseUnit
    /// <summary>
    /// #enum:LicenseUnit
    /// #type:enum
    /// #layout:standard
    /// #description:Unit of license
    /// #parent:Galdezo.API.Server.Model
    /// </summary>
    public enum LicenseUnit
    {
        /// <summary>Unspecified</summary>
        Unspecified,
        /// <summary>Concurrent</summary>
        Concurrent,
        /// <summary>Based on User</summary>
        User,
        /// <summary>Based on Device</summary>
        Device,
    }
    #endregion
}
