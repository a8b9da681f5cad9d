using System;

namespace Galdezo.Tmb {
    /// <summary>
    /// A unit of transmission: a command, the channel it concerns and an optional payload.
    /// The header is the command (1 byte), the channel id (2 bytes) and the payload length
    /// (4 bytes), little endian, followed by the payload.
    /// </summary>
    public sealed class TmbFrame {
        public const int HeaderLength = 7;

        private static readonly byte[] Empty = new byte[0];

        public TmbCommand Command { get; }

        public ushort Channel { get; }

        public byte[] Payload { get; }

        public TmbFrame(TmbCommand command, ushort channel) : this(command, channel, null) {
        }

        public TmbFrame(TmbCommand command, ushort channel, byte[] payload) {
            Command = command;
            Channel = channel;
            Payload = payload ?? Empty;
        }

        /// <summary>
        /// Writes the frame into the buffer and returns the offset after its last byte.
        /// </summary>
        public int Write(byte[] buffer, int offset, int count) {
            if (count < HeaderLength + Payload.Length) {
                throw new ArgumentException("Buffer too small for frame.", nameof(buffer));
            }
            buffer[offset] = (byte)Command;
            buffer[offset + 1] = (byte)Channel;
            buffer[offset + 2] = (byte)(Channel >> 8);
            var length = Payload.Length;
            buffer[offset + 3] = (byte)length;
            buffer[offset + 4] = (byte)(length >> 8);
            buffer[offset + 5] = (byte)(length >> 16);
            buffer[offset + 6] = (byte)(length >> 24);
            Array.Copy(Payload, 0, buffer, offset + HeaderLength, length);
            return offset + HeaderLength + length;
        }

        /// <summary>
        /// Reads a header and gives the length of the payload that follows it. Fails when fewer
        /// than <see cref="HeaderLength"/> bytes are given or the command is unknown.
        /// </summary>
        public static bool TryParseHeader(byte[] buffer, int offset, int count, out int payloadLength) {
            payloadLength = -1;
            if (count < HeaderLength || !Enum.IsDefined(typeof(TmbCommand), buffer[offset])) {
                return false;
            }
            payloadLength = buffer[offset + 3] | (buffer[offset + 4] << 8) | (buffer[offset + 5] << 16) | (buffer[offset + 6] << 24);
            return true;
        }

        /// <summary>
        /// Reads a whole frame; fails while the buffer does not yet hold all of it.
        /// </summary>
        public static bool TryParse(byte[] buffer, int offset, int count, out TmbFrame frame) {
            frame = null;
            if (!TryParseHeader(buffer, offset, count, out var length) || length < 0 || count - HeaderLength < length) {
                return false;
            }
            var payload = new byte[length];
            Array.Copy(buffer, offset + HeaderLength, payload, 0, length);
            frame = new TmbFrame((TmbCommand)buffer[offset], (ushort)(buffer[offset + 1] | (buffer[offset + 2] << 8)), payload);
            return true;
        }
    }
}
