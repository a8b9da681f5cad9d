/*
 * Stores an address attribute as text and converts to and from the raw address bytes on each
 * GetData and SetData call.
 */
using System.Linq;
using System.Net;
/// <summary>
/// An IPv4 address RADIUS attribute.
/// </summary>
class IpAddressAttribute : RadiusAttribute {
	private string address;
	internal string Address {
		get { return address; }
		set { address = value; }
	}

	internal IpAddressAttribute(Galdezo.Radius.AttributeType type, string value = null) : base(type) {
		Address = value;
	}
	internal IpAddressAttribute(Galdezo.Radius.AttributeType type, byte[] value) : base(type) {
		SetData(value);
	}
	internal override byte[] GetData() {
		return IPAddress.Parse(Address).GetAddressBytes().ToArray();
	}
	internal override void SetData(byte[] value) {
		// A 4-byte value gives IPv4 text, so C0 A8 00 01 gives 192.168.0.1.
		Address = new IPAddress(value).ToString();
	}
}
