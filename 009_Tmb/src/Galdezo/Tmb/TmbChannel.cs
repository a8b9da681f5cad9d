using System;
using System.Threading.Tasks;

namespace Galdezo.Tmb {
    /// <summary>
    /// Represents a channel within a connection that is used to transmit
    /// data from one peer to the other. A channel has a type and an id, and
    /// can provide a stream for data transmission.
    /// </summary>
    public sealed class TmbChannel : IDisposable {
        /// <summary>
        /// Weight of a channel that carries the answer to a request.
        /// </summary>
        public const byte ChannelDefaultResponse = 100;

        /// <summary>
        /// Continuations run asynchronously so that setting State does not run awaiters' code
        /// inline on the thread changing it.
        /// </summary>
        private readonly TaskCompletionSource<object> acceptance
            = new TaskCompletionSource<object>(null, TaskCreationOptions.RunContinuationsAsynchronously);

        private bool disposed = false;

        private TmbStream stream = null;
        private TmbChannelState state;
        private byte weight = 1;

        /// <summary>
        /// Gets the identifier of this channel, which can be used to distinguish
        /// the channel from other channels participating in a connection.
        /// </summary>
        public ushort Id { get; }

        /// <summary>
        /// Gets the type of this channel, which can be used to determine how to
        /// process incoming data from this channel.
        /// </summary>
        public string Type { get; }

        /// <summary>
        /// Gets the name of this channel.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the connection which created this channel.
        /// </summary>
        public TmbConnection Connection { get; }

        /// <summary>
        /// Gets or sets priority how much of the available bandwidth this
        /// channel may use, if other channels compete for data transmission.
        /// Default is 1. If set to 0, an <see cref="ArgumentOutOfRangeException"/>
        /// will be thrown.
        /// </summary>
        internal byte Weight {
            get => weight;
            set {
                // Zero is rejected because a channel with no share would never be given bandwidth
                // when others compete.
                if (value == 0) {
                    throw new ArgumentOutOfRangeException(nameof(Weight));
                }
                weight = value;
            }
        }

        /// <summary>
        /// Gets or sets the underlying transmission stream for this channel. This
        /// value is only set when the channel is not closed.
        /// </summary>
        public TmbStream Stream {
            get => stream;
            internal set => stream = value;
        }

        internal Task Acceptance => acceptance.Task;

        /// <summary>
        /// Gets or sets the state of this channel. Set to <see cref="TmbChannelState.Accepted"/>
        /// to activate the channel and indicate, that it may exchange data.
        /// </summary>
        public TmbChannelState State {
            get => state;
            internal set {
                state = value;

                // Indicate, that awaiters / anyone depending on acceptance state
                // may be interested in change of state.
                if (state == TmbChannelState.Accepted) {
                    // Acceptance completes on either Accepted or Closed, so awaiters must check
                    // State afterwards to tell which happened; TrySetResult makes a later
                    // transition harmless.
                    acceptance.TrySetResult(null);
                }
                else if (state == TmbChannelState.Closed) {
                    acceptance.TrySetResult(null);
                }
            }
        }

        internal TmbChannel(TmbConnection connection, ushort id, string name, string type = null) {
            Connection = connection;
            Id = id;
            Name = name;
            Type = type;
        }

        /// <summary>
        /// Closes this channel and frees any resources associated with this channel.
        /// The other participant will be notified of the closing of this channel.
        /// </summary>
        public void Close() {
            // Guarding on state keeps Close idempotent; the stream is closed only on the first
            // call, after the state has already become Closed.
            if (state != TmbChannelState.Closed) {
                State = TmbChannelState.Closed;

                if (stream != null) {
                    stream.Close();
                }
            }
        }

        private void Dispose(bool disposing) {
            if (!disposed) {
                if (disposing) {
                    Close();
                }

                // disposed is set even when disposing is false, so a later Dispose(true) will not
                // close the channel.
                disposed = true;
            }
        }

        /// <summary>
        /// Closes this channel and frees any resources associated with this channel.
        /// </summary>
        public void Dispose() {
            Dispose(true);
        }
    }
}
