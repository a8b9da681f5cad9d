/// <summary>
/// Encodes one attribute as a type byte, then a length byte that counts the two header bytes, then
/// the value, so a 3-byte value gets length 5. Subclasses supply the value through GetData and
/// SetData. Decode returns null with length 0 when the header is short, when the length byte is
/// below 2 or when it overruns the buffer. Otherwise NasIpAddress becomes an address attribute,
/// State becomes text, and any other type stays raw bytes.
/// </summary>
abstract class RadiusAttribute {
	protected const int HEADER_LENGTH = 2;
	internal Galdezo.Radius.AttributeType Type { get; private set; }
	internal abstract byte[] GetData();
	internal abstract void SetData(byte[] value);
	public int EncodedLength { get { return HEADER_LENGTH + GetData().Length; } }
	internal RadiusAttribute(Galdezo.Radius.AttributeType type) {
		Type = type;
	}
	internal byte[] Encode() {
		int length = EncodedLength;
		byte[] result = new byte[length];
		result[0] = (byte)Type;
		result[1] = (byte)length;
		System.Array.Copy(GetData(), 0, result, HEADER_LENGTH, length - HEADER_LENGTH);
		return result;
	}
	internal static RadiusAttribute Decode(byte[] buffer, int start, out int length) {
		if (buffer.Length - start < HEADER_LENGTH || buffer[start + 1] < HEADER_LENGTH || start + buffer[start + 1] > buffer.Length) {
			length = 0;
			return null;
		}
		Galdezo.Radius.AttributeType attrType = (Galdezo.Radius.AttributeType)buffer[start];
		length = buffer[start + 1];
		RadiusAttribute attr = null;
		byte[] value = new byte[length - HEADER_LENGTH];
		System.Array.Copy(buffer, start + HEADER_LENGTH, value, 0, value.Length);

		if (attrType == Galdezo.Radius.AttributeType.NasIpAddress) attr = new IpAddressAttribute(attrType, value);
		else if (attrType == Galdezo.Radius.AttributeType.State) attr = new StringAttribute(attrType, value);
		else attr = new BinaryAttribute(attrType, value);
		return attr;
	}
}
