/*
 * Gathers a description of the local machine (host name, agent version, hardware, operating system
 * and network addresses) and serves it through a cache. The cache calls
 * __udpateInventoryCacheValue with the previous value. Agent, hardware and platform data are
 * therefore collected on the first fill and reused afterwards, while the host name and network
 * list are gathered again on every refresh. Get is the only public entry and passes the caller's
 * cache behavior through.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

using Galdezo.API.ServerAgent.V1;
using static Galdezo.API.ServerAgent.V1.Inventory;
using Galdezo.Cache;

using Microsoft.Win32;

using API = Galdezo.API;

namespace Galdezo.Agent.BLL;



public static class Inventory
{
	private static readonly CacheSynchronizer<API.ServerAgent.V1.Inventory> inventoryCache;

	static Inventory()
	{
		inventoryCache = new CacheSynchronizer<API.ServerAgent.V1.Inventory>(null, __udpateInventoryCacheValue, 60000, 86400, 10000);
	}



	private static AgentInfo __agentInfo
	{
		get
		{
			AgentInfo info = new AgentInfo();
			info.Type = AgentType.Zone.ToString();
			// Uses the version of the entry assembly, meaning the hosting executable rather than
			// this library.
			info.Version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
			return info;
		}
	}


	/// <summary>
	/// Returns at least one entry. It lists addresses of interfaces that are up, with the first
	/// address matching the first gateway's address family moved to the front; if none qualify, it
	/// returns a single entry carrying only the FQDN.
	/// </summary>
	private static System.Collections.Generic.ICollection<NetworkInfo> __networkInfo
	{
		get
		{
			string fqdn;
			System.Net.IPHostEntry ipHostEntry = null; 
			
			try
			{
				// The host entry lookup is done only on Windows; a SocketException leaves it null
				// so the fallback below is used.
				ipHostEntry = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()) : null;
			}
			catch (System.Net.Sockets.SocketException)
			{
			}

			if (ipHostEntry != null)
			{
				fqdn = ipHostEntry.HostName.Trim(); // on Windows this evals to the FQDN (whereas under Linux and OSX it typically yields no usable value)...
			}
			else
			{
				string dnsDomain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
				string dnsName = System.Net.Dns.GetHostName();
				// Appends the DNS domain only when the host name has no dot, so "pc1" with domain
				// "lan" gives "pc1.lan", while "pc1.lan" stays as it is.
				if (!string.IsNullOrWhiteSpace(dnsDomain) && !dnsName.Contains('.'))
				{
					fqdn = dnsName+"."+dnsDomain;
				}
				else
				{
					fqdn = dnsName;
				}
			}

			NetworkInfo? gatewayInterface = null;
			var networkInterfaces = new List<NetworkInfo>();
			foreach (System.Net.NetworkInformation.NetworkInterface networkInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
			{
				if (networkInterface.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
				{
					System.Net.NetworkInformation.IPInterfaceProperties properties = networkInterface.GetIPProperties();

					// don't evaluate interfaces with broken gateway
					if(properties.GatewayAddresses.Count>0 && properties.GatewayAddresses[0].Address.ToString()=="0.0.0.0")
					{
						continue;
					}

					foreach (System.Net.NetworkInformation.UnicastIPAddressInformation nicIP in properties.UnicastAddresses)
					{
						if (!nicIP.Address.IsIPv6LinkLocal && nicIP.Address!=null && nicIP.Address!=System.Net.IPAddress.None && !System.Net.IPAddress.IsLoopback(nicIP.Address))
						{
							var info = new NetworkInfo
							{
								FQDN = fqdn,
								IP = nicIP.Address.ToString(),
								Subnet = nicIP.IPv4Mask.ToString(),
								PrefixLength = nicIP.PrefixLength,
								DnsSuffix = properties.DnsSuffix,
								Adapter = networkInterface.Name,
								MAC = networkInterface.GetPhysicalAddress()?.ToString()

							};

							// Only the first qualifying address becomes the gateway entry; later
							// same-family addresses go to the list in discovery order.
							if(properties.GatewayAddresses.Count>0 && nicIP.Address.AddressFamily == properties.GatewayAddresses[0].Address.AddressFamily && gatewayInterface==null)
							{
								gatewayInterface = info;
							}
							else
							{
								networkInterfaces.Add(info);
							}
						}
					}
				}
			}

			if (gatewayInterface!=null)
			{
				networkInterfaces.Insert(0, gatewayInterface);
			}
			else if(networkInterfaces.Count==0)
			{
				// Fallback so the caller always has a primary network entry.
				networkInterfaces.Add(new NetworkInfo
				{
					FQDN = fqdn
				});
			}

			return networkInterfaces;
		}
	}


	private static PlatformInfo __platformInfo
	{
		get
		{
			var platform = new PlatformInfo
			{
				Language = System.Globalization.CultureInfo.InstalledUICulture?.Name
			};

			if (string.IsNullOrWhiteSpace(platform.Language))
			{
				platform.Language = "unknown";
			}

			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				platform.Version = System.Environment.OSVersion.Version.ToString(); // known imprecision wegen manifest bug...
				platform.Type = OSType.Workstation;
				platform.ID = "wnt";

				try
				{
					using (RegistryKey? registryKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions", false))
					{
						// A ProductType other than "WinNT" is reported as Server; any failure,
						// including a missing key, keeps the Workstation default.
						platform.Type = (registryKey.GetValue("ProductType").ToString() != "WinNT") ? OSType.Server : OSType.Workstation; ;
					}
				}
				catch
				{
					// assume default (workstation)
				}

				// determine product type more precisely
				platform.ProductType = __getWindowProductType();
			}
			else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
			{
				platform.Version = System.Environment.OSVersion.Version.ToString(); // known imprecision wegen manifest bug...
				platform.Type = OSType.Workstation;
				platform.ID = "macos";
			}
			else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
			{
				platform.Version = System.Environment.OSVersion.Version.ToString();
				platform.Type = OSType.Workstation;
				platform.ID = "linux";
			}
			else if (RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD))
			{
				platform.Version = System.Environment.OSVersion.Version.ToString();
				platform.Type = OSType.Workstation;
				platform.ID = "freebsd";
			}
			else
			{
				platform.Version = System.Environment.OSVersion.Version.ToString();
				platform.Type = OSType.Workstation;
				platform.ID = "other";
			}


			platform.Architecture = null;

			// determine arch with extra scrutiny:
			try
			{
				// IsWow64Process2 reports the native machine of the host, which can differ from
				// the architecture the process runs as. Unmapped values and any exception leave
				// null for the fallback below.
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && KernelNative.IsWow64Process2(System.Diagnostics.Process.GetCurrentProcess().Handle, out _, out ushort wMachine))
				{
					platform.Architecture = wMachine switch
					{
						0x14C => "x86",   // IMAGE_FILE_MACHINE_I386
						0x8664 => "x64",  // IMAGE_FILE_MACHINE_AMD64
						0x1C0 or 0x1C2 or 0x1C4 => "arm",   // IMAGE_FILE_MACHINE_ARM, IMAGE_FILE_MACHINE_THUMB, IMAGE_FILE_MACHINE_ARMNT
						0xAA64 => "arm64", // IMAGE_FILE_MACHINE_ARM64
						_ => null,
					};
				}
			}
			catch
			{
			}

			// Runs only when the Windows path gave no value; unknown architectures become "other".
			platform.Architecture ??= RuntimeInformation.OSArchitecture switch
			{
				Architecture.X86 => "x86",
				Architecture.X64 => "x64",
				Architecture.Arm => "arm",
				Architecture.Arm64 => "arm64",
				_ => "other",
			};

			return platform;
		}
	}




	/// <summary>
	/// Maps the product value from GetProductInfo for the running OS major and minor version to a
	/// label by list membership, and the first list containing it wins. A failed call sets 0, which
	/// no list holds, so the result is an empty string.
	/// </summary>
	[SupportedOSPlatform("windows")]
	private static string __getWindowProductType()
	{
		int[] workstationTypes =
		{
			12,
			13,
			14,
			29,
			39,
			40,
			41,
			43,
			44,
			45,
			46,
			53,
			63,
			145,
			146
		};
		int[] rqEditionTypes =
		{
			7,
			8,
			9,
			10,
			15,
			17,
			18,
			19,
			20,
			21,
			22,
			23,
			24,
			25,
			30,
			31,
			32,
			33,
			34,
			35,
			36,
			37,
			38,
			42,
			50,
			51,
			52,
			54,
			55,
			56,
			59,
			60,
			61,
			62,
			64,
			76,
			77,
			79,
			80,
			95,
			96
		};
		int[] ltscType =
		{
			2,
			3,
			5,
			26,
			98,
			99,
			100,
			101
		};
		int[] iotType =
		{
			6,
			16,
			48,
			49,
			161,
			162,
			164
		};
		int[] azureType =
		{
			4,
			27,
			70,
			72,
			84,
			125,
			126,
			129,
			130
		};
		int[] deprecatedType =
		{
			123,
			131,
			188,
			191
		};

		if (!KernelNative.GetProductInfo(System.Environment.OSVersion.Version.Major, System.Environment.OSVersion.Version.Minor, 0, 0, out int dwBuildNumber))
		{
			dwBuildNumber = 0;
		}

			
		if (workstationTypes.Contains(dwBuildNumber))
		{
			return "Workstation";
		}
		else if (rqEditionTypes.Contains(dwBuildNumber))
		{
			return "RQ Edition";
		}
		else if (azureType.Contains(dwBuildNumber))
		{
			return "Azure";
		}
		else if (iotType.Contains(dwBuildNumber))
		{
			return "IOT";
		}
		else if (ltscType.Contains(dwBuildNumber))
		{
			return "LTSC";
		}
		else if (deprecatedType.Contains(dwBuildNumber))
		{
			return "Deprecated";
		}
		else if (dwBuildNumber==175)
		{
			return "Developer";
		}
		else
		{
			return string.Empty;
		}
	}







	/// <summary>
	/// On Windows, the manufacturer and model come from WMI; the last returned object wins, and any
	/// error leaves them null. On macOS, the model is parsed from system_profiler output. Elsewhere
	/// both stay unset.
	/// </summary>
	private static HardwareInfo __hardwareInfo
	{
		get
		{
			var hardware = new HardwareInfo();

			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				string manufacturer = null;
				string model = null;

				try
				{
					using (System.Management.ManagementObjectSearcher manager = new System.Management.ManagementObjectSearcher(@"SELECT * FROM Win32_ComputerSystem"))
					{
						foreach (var environment in manager.Get())
						{
							manufacturer = (environment["Manufacturer"] as string).Trim();
							model = (environment["Model"] as string).Trim();
						}
					}
				}
				catch
				{
				}

				hardware.Manufacturer = manufacturer;
				hardware.Model = model;
			}
			else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
			{
				hardware.Manufacturer = "apple";

				var process = new System.Diagnostics.Process();
				process.StartInfo = new System.Diagnostics.ProcessStartInfo()
				{
					FileName = "system_profiler",
					Arguments = "SPHardwareDataType",
					UseShellExecute = false,
					RedirectStandardOutput = true,
					CreateNoWindow = true
				};
				using (process)
				{
					process.Start();

					while (!process.StandardOutput.EndOfStream)
					{
						// Captures word characters and spaces after the label, ending on a word
						// character so trailing spaces are dropped; the last matching line wins.
						Match match = Regex.Match(process.StandardOutput.ReadLine(), @"Model Identifier: ([\w ]*\w[\w ]*)", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
						if (match.Success)
						{
							hardware.Model = match.Groups[1].Value;
						}
					}
				}
			}

			return hardware;
		}
	}










	/// <summary>
	/// old is null on the first fill, so agent, hardware and platform are collected then and copied
	/// from the previous value afterwards. The network list always has an entry, so Network is
	/// always set and the rest go to AdditionalNetworks in order.
	/// </summary>
	private static API.ServerAgent.V1.Inventory __udpateInventoryCacheValue( object? token, API.ServerAgent.V1.Inventory? old )
	{
		var inventory = new API.ServerAgent.V1.Inventory()
		{
			Name = System.Net.Dns.GetHostName().Trim(), // local machine name
			Agent = old?.Agent ?? __agentInfo, // Information about the agent version
			Hardware = old?.Hardware ?? __hardwareInfo, // general HW info
			Platform = old?.Platform ?? __platformInfo, // OS architecture, version, etc.
		};

		var networkInterfaces = __networkInfo.ToArray();
		if (networkInterfaces.Length > 0)
		{
			inventory.Network = networkInterfaces[0];
			inventory.AdditionalNetworks = networkInterfaces.AsSpan(1).ToArray();
		}

		return inventory;
	}




	/// <summary>
	/// Returns the cached inventory, refreshing it according to behavior.
	/// </summary>
	public static API.ServerAgent.V1.Inventory Get( CacheBehavior behavior = CacheBehavior.Valid )
	{
		return inventoryCache.Value(behavior);
	}
}
