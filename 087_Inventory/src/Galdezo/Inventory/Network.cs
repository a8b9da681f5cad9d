/*
 * Finds the host's fully qualified name and the address, subnet mask and MAC of one active
 * interface that has a usable gateway. On Windows the name comes from a DNS lookup; otherwise it
 * is the host name joined with the machine's domain. The address search stops at the first
 * interface that yields an address.
 */
using System;
using System.Net;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;

using Galdezo.Json;

namespace Galdezo.Inventory {

	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class Network {

		[JsonProperty("ip")]
		public string IP { get; set; }

		[JsonProperty("subnet")]
		public string Subnet { get; set; }

		[JsonProperty("mac")]
		public string MAC { get; set; }

		[JsonProperty("fqdn")] 
		public string FQDN { get; set; }

		public static Network Get() {

			var network = new Network();

			var entry = (IPHostEntry)null;

			// A failed lookup is swallowed and leaves entry null, so the domain-based fallback
			// below is used.
			try {

				if(Environment.OSVersion.Platform == PlatformID.Win32NT) {

					entry = Dns.GetHostEntry(Dns.GetHostName());

				}

			}
			catch(SocketException) {

			}

			if(entry != null) {

				network.FQDN = entry.HostName.Trim();

			}
			else {

				string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
				string host = Dns.GetHostName();

				// A domain is appended only to a bare host name: host "box" with domain
				// "corp.local" gives "box.corp.local", while "box.lan" is kept as it is.
				if(!String.IsNullOrWhiteSpace(domain) && !host.Contains('.')) {
					network.FQDN = host + '.' + domain;
				}
				else {
					network.FQDN = host;
				}

			}
			

			var interfaces = NetworkInterface.GetAllNetworkInterfaces();

			for(int i = 0; i < interfaces.Length; ++i) {

				if(interfaces[i].OperationalStatus == OperationalStatus.Up) {

					var properties = interfaces[i].GetIPProperties();

					if(properties.GatewayAddresses.Count > 0) {

						var mode = properties.GatewayAddresses[0].Address.AddressFamily;

						if(properties.GatewayAddresses[0].Address.ToString() != "0.0.0.0") {
							foreach(var ip in properties.UnicastAddresses) {

								// Only a unicast address of the same family as the first gateway
								// is taken, and only the first such address.
								if(ip.Address.AddressFamily == mode) {

									network.IP = ip.Address.ToString();
									network.Subnet = ip.IPv4Mask.ToString();

									var physical = interfaces[i].GetPhysicalAddress();

									if(physical == null) {
										break;
									}

									network.MAC = physical.ToString();

									break;

								}

							}

							if(network.IP != null) {
								break;
							}
						}
					}

				}

			}

			return network;

		}

	}

}
