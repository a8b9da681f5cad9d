namespace Galdezo.Licensing
{
    /// <summary>
    /// The kind of licence an access token grants.
    /// </summary>
    public enum LicenseType
    {
        Perpetual,
        SubscriptionMonthly,
        SubscriptionAnnual
    }
}
