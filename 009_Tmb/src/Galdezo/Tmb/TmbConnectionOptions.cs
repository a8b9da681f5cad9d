namespace Galdezo.Tmb {
    /// <summary>
    /// Options of a <see cref="TmbConnection"/>.
    /// </summary>
    public sealed class TmbConnectionOptions {
        /// <summary>
        /// Gets or sets whether the connection starts its read and write loops when created.
        /// Default is true.
        /// </summary>
        public bool AutoRun { get; set; } = true;

        /// <summary>
        /// Gets or sets the provider asked for a stream when the peer proposes a channel that no
        /// registered provider or local request takes.
        /// </summary>
        public TmbChannelProvider ChannelProvider { get; set; }
    }
}
