/*
 * Reads the machine's manufacturer and model from WMI's Win32_ComputerSystem class, and does so
 * only on Windows NT; on any other platform both stay null.
 */
using System;
using System.Management;

using Galdezo.Json;

namespace Galdezo.Inventory {
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class Hardware {

		[JsonProperty("manufacturer")]
		public string Manufacturer { get; set; }

		[JsonProperty("model")]
		public string Model { get; set; }

		public static Hardware Get() {

			var hardware = new Hardware();

			if(Environment.OSVersion.Platform == PlatformID.Win32NT) {

				using(var service = new ManagementObjectSearcher("select * from Win32_ComputerSystem")) {
					// If the query returns several rows, each one overwrites the last, so the
					// final row's trimmed values are kept.
					foreach(var system in service.Get()) {
						
						hardware.Manufacturer = (system["Manufacturer"] as string).Trim();
						hardware.Model = (system["Model"] as string).Trim();

					}
				}

			}

			return hardware;

		}

	}

}
