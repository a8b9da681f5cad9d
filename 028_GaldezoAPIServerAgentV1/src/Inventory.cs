/*
 * Inventory report for a machine: a name plus nested records for the agent, the primary network,
 * additional networks, hardware and platform. The record types are nested inside Inventory, so
 * outside code names them as Inventory.AgentInfo, Inventory.NetworkInfo and so on. Most fields are
 * marked to be left out when null, so a partly filled report carries only the values that were
 * set.
 */
using System;
using Galdezo.Json;

namespace Galdezo.API.ServerAgent.V1
{
	public class Inventory
	{
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class AgentInfo
		{
			[JsonProperty(Name="type", Ignore=IgnoreCondition.WhenNull)]
			public string Type { get; set; }

			/// <summary>
			/// Version has no ignore condition, unlike Type.
			/// </summary>
			[JsonProperty(Name="version")]
			public string Version { get; set; }
		}

		/// <summary>
		/// Addressing for one network adapter; used both for the primary network and for each entry
		/// of AdditionalNetworks.
		/// </summary>
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class NetworkInfo
		{
			[JsonProperty(Name="adapter", Ignore=IgnoreCondition.WhenNull)]
			public string Adapter { get; set; }

			[JsonProperty(Name="ip", Ignore=IgnoreCondition.WhenNull)]
			public string IP { get; set; }

			[JsonProperty(Name="subnet", Ignore=IgnoreCondition.WhenNull)]
			public string Subnet { get; set; }

			/// <summary>
			/// A prefix length of 0 counts as the default and is omitted rather than written.
			/// </summary>
			[JsonProperty(Name="prefixLength", Ignore=IgnoreCondition.IfDefaultValue)]
			public int PrefixLength { get; set; }

			[JsonProperty(Name="dnsSuffix", Ignore=IgnoreCondition.WhenNull)]
			public string DnsSuffix { get; set; }

			[JsonProperty(Name="gateway", Ignore=IgnoreCondition.WhenNull)]
			public string Gateway { get; set; }

			[JsonProperty(Name="mac", Ignore=IgnoreCondition.WhenNull)]
			public string MAC { get; set; }

			[JsonProperty(Name="fqdn", Ignore=IgnoreCondition.WhenNull)]
			public string FQDN { get; set; }
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class HardwareInfo
		{
			[JsonProperty(Name="manufacturer", Ignore=IgnoreCondition.WhenNull)]
			public string Manufacturer { get; set; }

			[JsonProperty(Name="model", Ignore=IgnoreCondition.WhenNull)]
			public string Model { get; set; }
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		public class PlatformInfo
		{
			/// <summary>
			/// The platform identifier uses the key "platform", the same key the outer Platform
			/// property uses one level up.
			/// </summary>
			[JsonProperty(Name="platform", Ignore=IgnoreCondition.WhenNull)]
			public string ID { get; set; }

			/// <summary>
			/// A type of 0 is omitted, like PrefixLength above.
			/// </summary>
			[JsonProperty(Name="type", Ignore=IgnoreCondition.IfDefaultValue)]
			public int Type { get; set; }

			[JsonProperty(Name="name", Ignore=IgnoreCondition.WhenNull)]
			public string Name { get; set; }

			[JsonProperty(Name="arch", Ignore=IgnoreCondition.WhenNull)]
			public string Architecture { get; set; }

			[JsonProperty(Name="version", Ignore=IgnoreCondition.WhenNull)]
			public string Version { get; set; }

			[JsonProperty(Name="language", Ignore=IgnoreCondition.WhenNull)]
			public string Language { get; set; }

			[JsonProperty(Name="productType", Ignore=IgnoreCondition.WhenNull)]
			public string ProductType { get; set; }
		}

		[JsonProperty(Name="name", Ignore=IgnoreCondition.WhenNull)]
		public string Name { get; set; }

		[JsonProperty(Name="agent", Ignore=IgnoreCondition.WhenNull)]
		public AgentInfo Agent { get; set; }

		[JsonProperty(Name="network", Ignore=IgnoreCondition.WhenNull)]
		public NetworkInfo Network { get; set; }

		/// <summary>
		/// This is an array, not a list, and it is marked WhenNull only, not WhenEmpty like the
		/// lists in the other types.
		/// </summary>
		[JsonProperty(Name="additionalNetworks", Ignore=IgnoreCondition.WhenNull)]
		public NetworkInfo[] AdditionalNetworks { get; set; }

		[JsonProperty(Name="hardware", Ignore=IgnoreCondition.WhenNull)]
		public HardwareInfo Hardware { get; set; }

		[JsonProperty(Name="platform", Ignore=IgnoreCondition.WhenNull)]
		public PlatformInfo Platform { get; set; }
	}
}
