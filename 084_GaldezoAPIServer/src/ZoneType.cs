using System;

namespace Galdezo.API.Server
{
    #region #enum:ZoneType
    /// <summary>
    /// #enum:ZoneType
    /// #type:enum
    /// #layout:standard
    /// #description:Type of zone
    /// #parent:Galdezo.API.Server.Model
    /// </summary>
    public enum ZoneType
    {
        /// <summary>
        /// #enum:ZoneType.Global
        /// #type:enumitem
        /// #parent:Galdezo.API.Server.ZoneType
        /// #value:0
        /// </summary>
        Global,
        /// <summary>
        /// #enum:ZoneType.Shared
        /// #type:enumitem
        /// #parent:Galdezo.API.Server.ZoneType
        /// #value:1
        /// </summary>
        Shared,
        /// <summary>
        /// #enum:ZoneType.Personal
        /// #type:enumitem
        /// #parent:Galdezo.API.Server.ZoneType
        /// #value:2
        /// </summary>
        Personal
    }
    #endregion
}
