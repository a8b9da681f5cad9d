/// <summary>
/// Keeps an attribute value as raw bytes, unchanged, and replaces a null value with an empty array.
/// </summary>
class BinaryAttribute : RadiusAttribute {
	private byte[] value;
	internal BinaryAttribute(Galdezo.Radius.AttributeType type, byte[] value) : base(type) {
		SetData(value);
	}
	internal override byte[] GetData() {
		return value;
	}
	internal override void SetData(byte[] value) {
		this.value = value ?? new byte[0];
	}
}
