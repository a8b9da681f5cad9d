/*
 * Sends one RADIUS request over UDP and returns the parsed reply, or null on a timeout, a socket
 * failure or a reply that fails IsValidResponse. The reply is checked against the Identifier and
 * Authenticator of the request object that was sent, so that same object must be passed in.
 */
namespace Galdezo.Radius {
	/// <summary>
	/// A client for communicating with a RADIUS server.
	/// </summary>
	public class RadiusClient {
		public string HostName { get; set; }
		public ushort Port { get; set; }
		public string SharedSecret { get; set; }
		public System.Net.IPAddress NASIP { get; set; }
		public int NASPort { get; set; }
		public string NASID { get; set; }
		public int Timeout { get; set; }
		public int Retry { get; set; }

		public RadiusClient(string hostname, ushort port = 1812) {
			HostName = hostname;
			Port = port;
			Timeout = 3;
			Retry = 3;
		}

		internal RadiusPacket SendRequest(RadiusPacket packet) {
			using (System.Net.Sockets.UdpClient client = new System.Net.Sockets.UdpClient(HostName, Port)) {
				// Timeout is in seconds, while the socket options take milliseconds.
				client.Client.ReceiveTimeout = Timeout * 1000;
				client.Client.SendTimeout = Timeout * 1000;
				System.Net.IPEndPoint ep = null;
				byte[] buffer = packet.ToBytes();
				byte[] resultBuffer = null;
				try {
					client.Send(buffer, buffer.Length);
					resultBuffer = client.Receive(ref ep);
				}
				catch {} // Catch because timeout or connection failure
				if (resultBuffer == null) return null;
				if (!IsValidResponse(packet, resultBuffer)) return null;
				return RadiusPacket.Parse(resultBuffer);
			}
		}

		private bool IsValidResponse(RadiusPacket request, byte[] response) {
			if (response.Length < 20 || response[1] != request.Identifier) return false;
			// The length field is big-endian, so bytes 0x00 0x26 give 38. It must cover the
			// 20-byte header and fit inside the received datagram.
			int length = (response[2] << 8) | response[3];
			if (length < 20 || length > response.Length) return false;
			byte[] secret = System.Text.Encoding.ASCII.GetBytes(SharedSecret ?? "");
			// The hashed input is the reply bytes up to the length field, with the request
			// Authenticator written over bytes 4-19, followed by the secret.
			byte[] data = new byte[length + secret.Length];
			System.Array.Copy(response, data, length);
			System.Array.Copy(request.Authenticator, 0, data, 4, 16);
			System.Array.Copy(secret, 0, data, length, secret.Length);
			byte[] expected;
			using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create()) expected = md5.ComputeHash(data);
			int diff = 0;
			for (int i = 0; i < 16; i++) diff |= expected[i] ^ response[4 + i];
			return diff == 0;
		}
	}

}
