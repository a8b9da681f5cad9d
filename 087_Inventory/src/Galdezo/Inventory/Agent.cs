/*
 * Reports the running program's version, taken from the entry assembly's version number, as the
 * agent's JSON "version" field.
 */
using System.Reflection;

using Galdezo.Json;

namespace Galdezo.Inventory {
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class Agent {

		[JsonProperty("version")]
		public string Version { 
			
			get; 
			set; 
		
		}

		public static Agent Get() {

			var agent = new Agent() { Version = Assembly.GetEntryAssembly().GetName().Version.ToString() };

			return agent;

		}

	}

}
