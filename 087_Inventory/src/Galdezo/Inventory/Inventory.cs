/*
 * Assembles one inventory record from the host name plus the agent, network, platform and hardware
 * sections, each of which is built by its own Get method.
 */
using System;
using System.Net;

using Galdezo.Json;

namespace Galdezo.Inventory {
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class Inventory {

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("agent")] 
		public Agent Agent { get; set; }
		
		[JsonProperty("network")] 
		public Network Network { get; set; }
		
		[JsonProperty("hardware")] 
		public Hardware Hardware { get; set; }

		[JsonProperty("platform")] 
		public Platform Platform { get; set; }

		public static Inventory Get(Inventory cached = null) {

			var identity = Dns.GetHostName().Trim();

			// When a cached record is given, agent, platform and hardware are reused from it; name
			// and network are always read fresh.
			return new Inventory() {

				Name = identity,
				Agent = cached != null ? cached.Agent : Agent.Get(),
				Network = Network.Get(),
				Platform = cached != null ? cached.Platform : Platform.Get (),
				Hardware = cached != null ? cached.Hardware : Hardware.Get ()

			};

		}

	}

}
