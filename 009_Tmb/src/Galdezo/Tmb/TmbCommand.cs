namespace Galdezo.Tmb {
    /// <summary>
    /// Command carried by a <see cref="TmbFrame"/>.
    /// </summary>
    public enum TmbCommand : byte {
        Handshake = 1,
        Terminate = 2,
        ChannelPropose = 3,
        ChannelAccepted = 4,
        ChannelClose = 5,
        ChannelContent = 6
    }
}
