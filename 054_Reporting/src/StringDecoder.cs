/// <summary>
/// Decodes text by XORing each character with a table byte ORed with the integer key; the 16-byte
/// table comes from an embedded resource named by BuildLookupKey, loaded once on first use.
/// </summary>
internal sealed class StringDecoder {

	private sealed class ResourceDecoder {

		static ResourceDecoder() {
			resourceName = new StringDecoder.ResourceNameProvider(BuildLookupKey);
			Instance = new StringDecoder.ResourceDecoder();
		}

		private ResourceDecoder() {
			// Read may fill fewer than 16 bytes, leaving the rest zero.
			System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName());
			if (stream != null) {
				keyBytes = new byte[16];
				stream.Read(keyBytes, 0, keyBytes.Length);
			}
		}

		public string Decrypt(string text, int key) {
			char[] array = text.ToCharArray();
			// key & 15 picks the table byte, so key 62812 uses index 12.
			for (int index = text.Length - 1; index >= 0; index--)
				array[index] = (char)(array[index] ^ (keyBytes[key & 15] | key));
			return new string(array);
		}

		private static readonly ResourceNameProvider resourceName;

		public static readonly ResourceDecoder Instance;

		private byte[] keyBytes;
	}

	public static string Decode(string text, int key) {
		return StringDecoder.ResourceDecoder.Instance.Decrypt(text, key);
	}

	/// <summary>
	/// Builds the resource name by XORing each literal character with 154.
	/// </summary>
	public static string BuildLookupKey() {
		char[] array = "èõêÙ".ToCharArray();
		for (int index = array.Length - 1; index >= 0; index--)
			array[index] = (char)(array[index] ^ 154);
		return new string(array);
	}

	private delegate string ResourceNameProvider();
}
