using System.IO;

namespace Galdezo.Tmb {
    /// <summary>
    /// Provider for creating streams, which are used as transmission stream
    /// associated with channels.
    /// </summary>
    public abstract class TmbChannelProvider {
        /// <summary>
        /// Creates a new stream within a specific <see cref="TmbConnection"/>.
        /// </summary>
        /// <param name="connection">Associated connection to place the stream into.</param>
        /// <param name="type">Type of channel which will use the stream.</param>
        /// <param name="name">Name of channel which will use the stream.</param>
        /// <returns>Stream which can be used as stream in a channel.</returns>
        public abstract Stream Create(TmbConnection connection, string type, string name);
    }
}
