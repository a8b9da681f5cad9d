/*
 * Provides the attribute types whose values are text or integers, and each one converts between
 * its typed property and the wire bytes in GetData and SetData. UserPasswordAttribute hides the
 * password using the shared secret and the request authenticator. Both must be set before encoding
 * and must match the request that carries the attribute, and if either is missing GetData returns
 * no bytes. IntegerAttribute uses four big-endian bytes, and StringAttribute uses plain ASCII
 * text.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
/// <summary>
/// String attribute encrypted with RADIUS' MD5 hash method
/// </summary>
class UserPasswordAttribute : RadiusAttribute {
	private string sharedSecret;
	internal string SharedSecret {
		get { return sharedSecret; }
		set { sharedSecret = value; }
	}
	private byte[] requestAuthenticator;
	internal byte[] RequestAuthenticator {
		get { return requestAuthenticator; }
		set { requestAuthenticator = value; }
	}
	private string password;
	internal string Password {
		get { return password; }
		set { password = value; }
	}

	internal UserPasswordAttribute(Galdezo.Radius.AttributeType type, string passphrase, byte[] authenticator, string value=null) : base(type) {
		SharedSecret = passphrase;
		RequestAuthenticator = authenticator;
		Password = value ?? "";
	}
	internal UserPasswordAttribute(Galdezo.Radius.AttributeType type, string passphrase, byte[] authenticator, byte[] value) : base(type) {
		SharedSecret = passphrase;
		RequestAuthenticator = authenticator;
		SetData(value);
	}
	internal override byte[] GetData() {
		if (requestAuthenticator == null || sharedSecret == null) return new byte[0];
		MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
		byte[] secret = Encoding.ASCII.GetBytes(sharedSecret);
		byte[] hashInput = new byte[secret.Length + requestAuthenticator.Length];
		Array.Copy(secret, hashInput, secret.Length);
		Array.Copy(requestAuthenticator, 0, hashInput, secret.Length, requestAuthenticator.Length);
		byte[] hash = md5.ComputeHash(hashInput);
		// Pads the password to whole 16-byte blocks, so 20 characters give 2 chunks and 32 output
		// bytes, and an empty password gives no bytes.
		int chunks = (int)Math.Ceiling(Password.Length / 16.00);
		byte[] result = new byte[chunks * 16];
		for (int i=0; i<chunks; i++) {
			byte[] chunk = Encoding.ASCII.GetBytes(Password.Substring(i*16, (Password.Length<(i+1)*16)?(Password.Length-(i*16)):16));
			// Each output byte is a password byte XOR the current hash, with zeros past the end of
			// the text.
			for (int j=0; j<16; j++) result[i*16+j] = (byte)(hash[j] ^ (j<chunk.Length?chunk[j]:0));
			// The next hash uses the secret followed by this output block in place of the
			// authenticator, which chains the blocks.
			Array.Copy(result, i*16, hashInput, secret.Length, 16);
			hash = md5.ComputeHash(hashInput);
		}
		return result;
	}
	internal override void SetData(byte[] value) {
		Password = Encoding.ASCII.GetString(value ?? new byte[0]);
	}
}

/// <summary>
/// uint attribute
/// </summary>
class IntegerAttribute : RadiusAttribute {
	private uint value;
	internal uint Value {
		get { return value; }
		set { this.value = value; }
	}

	internal IntegerAttribute(Galdezo.Radius.AttributeType type, uint value = 0) : base(type) {
		Value = value;
	}
	internal IntegerAttribute(Galdezo.Radius.AttributeType type, byte[] value) : base(type) {
		SetData (value);
	}
	internal override byte[] GetData() {
		// Written most significant byte first on little-endian hosts, so 5 becomes 00 00 00 05.
		return BitConverter.GetBytes(Value).Reverse().ToArray();
	}
	internal override void SetData(byte[] value) {
		// Reverses the big-endian wire bytes before reading them, so 00 00 01 00 gives 256.
		Value = BitConverter.ToUInt32(value.Reverse().ToArray(), 0);
	}
}

/// <summary>
/// ASCII string attribute.
/// </summary>
class StringAttribute : RadiusAttribute {
	private string text;
	internal string Text {
		get { return text; }
		set { text = value; }
	}

	internal StringAttribute(Galdezo.Radius.AttributeType type, string value = null) : base(type) {
		Text = value ?? "";
	}
	internal StringAttribute(Galdezo.Radius.AttributeType type, byte[] value) : base(type) {
		SetData(value);
	}
	internal override byte[] GetData() {
		return Encoding.ASCII.GetBytes(Text);
	}
	internal override void SetData(byte[] value) {
		Text = Encoding.ASCII.GetString(value ?? new byte[0]);
	}
}
