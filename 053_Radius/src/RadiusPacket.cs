/*
 * Builds and reads whole RADIUS packets. Each packet is a 20-byte header of type, identifier,
 * big-endian total length and 16-byte authenticator, followed by the attributes in insertion
 * order. Identifier and Authenticator are created on first read and then stay fixed, so ToBytes
 * and a later reply check see the same values. Parse rebuilds a packet from received bytes and
 * keeps the header values and each attribute that decodes.
 */
using System.Linq;

class RadiusPacket {
	private const int HEADER_LENGTH = 20;
	private byte[] authenticator;
	internal static System.Random random = new System.Random();
	private readonly System.Collections.Generic.List<RadiusAttribute> attributes = new System.Collections.Generic.List<RadiusAttribute>(4);

	private byte? identifier;
	internal byte Identifier {
		get {
			if (!identifier.HasValue) identifier = (byte)random.Next(0, 255);
			return identifier.Value;
		}
	}
	internal byte[] Authenticator {
		get {
			if (authenticator != null) return authenticator;
			authenticator = new byte[16];
			using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(authenticator);
			return authenticator;
		}
	}
	internal System.Collections.Generic.IEnumerable<RadiusAttribute> Attributes { get { return attributes; } }
	internal Galdezo.Radius.PacketType Type { get; private set; }

	internal RadiusPacket(Galdezo.Radius.PacketType type, RadiusPacket prev = null) {
		Type = type;
		// A reply built from a request reuses the request's authenticator array instead of
		// generating a new one.
		if (prev != null) authenticator = prev.Authenticator;
	}
	internal int Length {
		get {
			int length = HEADER_LENGTH;
			foreach (RadiusAttribute attr in attributes) length += attr.EncodedLength;
			return length;
		}
	}
	/// <summary>
	/// Allows one attribute per type. Parse adds decoded attributes directly and can keep
	/// duplicates, and in that case the indexer returns the first match.
	/// </summary>
	internal bool TryAddAttribute(RadiusAttribute attr) {
		foreach (RadiusAttribute existed in attributes) {
			if (existed.Type == attr.Type) return false; //packet already contains an attribute of this type
		}
		attributes.Add(attr);
		return true;
	}
	internal RadiusAttribute this[Galdezo.Radius.AttributeType type] {
		get {
			foreach (RadiusAttribute attr in attributes) {
				if (attr.Type == type) return attr;
			}
			return null;
		}
	}
	internal byte[] ToBytes() {
		int length = Length;
		byte[] result = new byte[length];
		result[0] = (byte)Type;
		result[1] = Identifier;
		// The bytes are reversed so the length is written most significant byte first on
		// little-endian hosts, so 38 becomes 0x00 0x26.
		byte[] length_bytes = System.BitConverter.GetBytes((ushort)length).Reverse().ToArray();
		System.Array.Copy(length_bytes, 0, result, 2, 2);
		System.Array.Copy(Authenticator, 0, result, 4, Authenticator.Length);
		int offset = HEADER_LENGTH;
		foreach (RadiusAttribute attr in attributes) {
			byte[] attr_bytes = attr.Encode();
			System.Array.Copy(attr_bytes, 0, result, offset, attr_bytes.Length);
			offset += attr_bytes.Length;
		}
		return result;
	}
	internal static RadiusPacket Parse(byte[] buffer) {
		int buffer_length = buffer.Length;
		if (buffer_length < HEADER_LENGTH) {
			return null;
		}
		RadiusPacket packet = new RadiusPacket((Galdezo.Radius.PacketType)buffer[0]) {identifier=buffer[1]};
		packet.authenticator = new byte[16];

		System.Array.Copy(buffer, 4, packet.authenticator, 0, packet.authenticator.Length);
		
		int offset = HEADER_LENGTH;
		// An attribute header needs at least two bytes. A zero length from Decode stops the loop,
		// because adding it would never advance the offset.
		while(offset + 1 < buffer.Length) {
			int offset_add;
			RadiusAttribute attr = RadiusAttribute.Decode(buffer, offset, out offset_add);
			if(attr != null) packet.attributes.Add (attr);
			if (offset_add == 0) break;
			offset += offset_add;
		}

		return packet;
	}
}
