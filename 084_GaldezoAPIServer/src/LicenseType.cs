using System;

namespace Galdezo.API.Server
{
    #region #enum:LicenseType
    /// <summary>
    /// #enum:LicenseType
    /// #type:enum
    /// #layout:standard
    /// #description:Type of license
    /// #parent:Galdezo.API.Server.Model
    /// </summary>
    public enum LicenseType
    {
        /// <summary>Perpetual</summary>
        Perpetual,
        /// <summary>SubscriptionMonthly</summary>
        SubscriptionMonthly,
        /// <summary>SubscriptionAnnual</summary>
        SubscriptionAnnual
    }
    #endregion
}
