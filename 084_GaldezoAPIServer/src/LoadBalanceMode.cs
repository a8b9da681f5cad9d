using System;

namespace Galdezo.API.Server
{
    #region #enum:LoadBalanceMode
    /// <summary>
    /// #enum:LoadBalanceMode
    /// #type:enum
    /// #layout:standard
    /// #description:Type of load balancing method
    /// #parent:Galdezo.API.Server.Model
    /// </summary>
    public enum LoadBalanceMode
    {
        /// <summary>None</summary>
        None,
        /// <summary>DNS</summary>
        DNS,
        /// <summary>LocalOnly</summary>
        LocalOnly
    }
    #endregion
}
