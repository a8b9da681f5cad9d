namespace Galdezo.Tmb {
    /// <summary>
    /// Which side opened the underlying transport of a <see cref="TmbConnection"/>.
    /// </summary>
    public enum TmbConnectionDirection {
        Incoming,
        Outgoing
    }
}
