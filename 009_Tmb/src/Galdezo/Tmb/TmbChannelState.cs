namespace Galdezo.Tmb {
    /// <summary>
    /// State of a <see cref="TmbChannel"/>.
    /// </summary>
    public enum TmbChannelState {
        Pending,
        Accepted,
        Closed
    }
}
