namespace Galdezo.Satellite.BLL
{
    /// <summary>
    /// How a zone's content is cached; the values are those of the primary server's caching setting.
    /// </summary>
    public enum ContentMode
    {
        /// <summary>Nothing is cached.</summary>
        Local = 0,
        /// <summary>Content is fetched when first asked for.</summary>
        OnDemand = 1,
        /// <summary>All the zone's content is replicated.</summary>
        Synchronized = 2
    }
}
