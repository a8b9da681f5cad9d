/*
 * Describes the operating system as an ID, a client or server type, a processor architecture and a
 * version, branching on Environment.OSVersion.Platform. On Windows NT the type comes from the
 * registry and the architecture from GetNativeSystemInfo. On Unix-like systems a uname call tells
 * macOS apart from other Unix systems. Any other platform is labelled "unknown".
 */
using System;
using System.Runtime.InteropServices;

using Microsoft.Win32;

using Galdezo.Json;

namespace Galdezo.Inventory {
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class Platform {

		[JsonProperty("platform")] 
		public string ID { get; set; }

		[JsonProperty("type")] 
		public int Type { get; set; }

		[JsonProperty("arch")] 
		public string Architecture { get; set; }

		[JsonProperty("version")] 
		public string Version { get; set; }

		public static Platform Get() {

			var platform = new Platform();

			switch(Environment.OSVersion.Platform) {
				
				case PlatformID.Win32NT: {

					platform.Version = Environment.OSVersion.Version.ToString();
					platform.Type = 0; // 0 = Client; 1 = Server
					platform.ID = "Windows NT";

					// A missing key or value throws inside the try and is ignored, which leaves
					// the type at 0; otherwise only a ProductType of "WinNT" gives 0.
					try {
						using(var key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\ProductOptions", false)) {
							platform.Type = key.GetValue("ProductType").ToString() == "WinNT" ? 0 : 1;
						}
					}
					catch {
					}

					var info = new PlatformNative.NativeSystemInfo();

					PlatformNative.GetNativeSystemInfo(ref info);

					// Codes not listed here leave Architecture null.
					switch(info.ProcessorArchitecture) {

						// AMD64, INTEL64
						case 9: {
							platform.Architecture = "x86_64";
							break;
						}

						// x86 (32-Bit)
						case 0: {
							platform.Architecture = "x86";
							break;
						}

						// ARM (32-Bit)
						case 5: {
							platform.Architecture = "ARM";
							break;
						}

					}

					break;

				}

				// Linux
				// BSD
				// Solaris
				// MacOSX
				case PlatformID.Unix:
				case PlatformID.MacOSX: {

					int nRC;

					if(Environment.OSVersion.Platform == PlatformID.Unix ||
					   Environment.OSVersion.Platform == PlatformID.MacOSX) {

						if(Environment.OSVersion.Platform == PlatformID.MacOSX) {

							platform.Version = Environment.OSVersion.Version.ToString();
							platform.Type = 0; // 0 = Client; 1 = Server
							platform.ID = "Mac OSX";
							platform.Architecture = "x86_64";

							// This break leaves the outer switch, so the uname probe is skipped
							// when the runtime already reports MacOSX.
							break;

						}

						IntPtr buf = IntPtr.Zero;

						try {

							buf = Marshal.AllocHGlobal(8192);

							// Reads the system name through uname without shipping a native library.
							nRC = PlatformNative.Uname(buf);
							// A nonzero return is turned into an exception so that it reaches the
							// same "Unix" fallback as a failed or missing native call.
							if(nRC == 0) {

								if(string.Equals(Marshal.PtrToStringAnsi(buf), "Darwin", StringComparison.OrdinalIgnoreCase)) {

									platform.Version = Environment.OSVersion.Version.ToString();
									platform.Type = 0; // 0 = Client; 1 = Server
									platform.ID = "Mac OSX";
									platform.Architecture = "x86_64";

								}

							}
							else
								throw new System.InvalidProgramException();

						}
						catch {

							platform.Version = Environment.OSVersion.Version.ToString();
							platform.Type = 0; // 0 = Client; 1 = Server
							platform.ID = "Unix";

						}
						finally {

							// The buffer is freed on every path, including the fallback; the zero
							// check covers the case where the allocation itself threw.
							if(buf != IntPtr.Zero)
								Marshal.FreeHGlobal(buf);

						}

					}

					break;

				}

				default: {

					platform.Version = Environment.OSVersion.Version.ToString();
					platform.Type = 0; // 0 = Client; 1 = Server
					platform.ID = "unknown";

					break;
				}

			}

			return platform;
		
		}

	}

}
