namespace Galdezo.Server.BLL
{
    /// <summary>
    /// IDs of the zone settings (Settings' defaults) that the local identity source is made from.
    /// </summary>
    internal static class DefaultConfig
    {
        internal const string Identity_Visible = "Visible";
        internal const string Identity_Contact = "Notification/Contact";
        internal const string Identity_AccountLockoutPolicy = "Security/AccountLockoutPolicy";
        internal const string Identity_PasswordPolicy = "Security/PasswordPolicy";
    }
}
