using System;

namespace Galdezo.Tmb {
    /// <summary>
    /// Event parameters for a requested channel, which can be accepted or rejected.
    /// </summary>
    public sealed class TmbChannelProposeEventArgs : EventArgs {
        /// <summary>
        /// Gets the id of the requested channel.
        /// </summary>
        public ushort Id { get; }

        /// <summary>
        /// Gets the name of the requested channel.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Only Id and Name are carried; the proposed channel's type is not part of these event
        /// arguments.
        /// </summary>
        internal TmbChannelProposeEventArgs(ushort id, string name) {
            Id = id;
            Name = name;
        }
    }
}
