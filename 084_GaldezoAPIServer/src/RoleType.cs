using System;

namespace Galdezo.API.Server
{
    #region #enum:RoleType
    /// <summary>
    /// #enum:RoleType
    /// #type:enum
    /// #layout:standard
    /// #description:Type of role
    /// #parent:Galdezo.API.Server.Model
    /// </summary>
    public enum RoleType
    {
        /// <summary>Builtin</summary>
        Builtin,
        /// <summary>Zone</summary>
        Zone,
        /// <summary>System</summary>
        System
    }
    #endregion
}
