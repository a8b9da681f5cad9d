/*
 * Sends Wake-on-LAN magic packets to devices of a zone. The three Create overloads queue the task
 * for a single device, a list of device IDs or a device collection, and store the choice as Input.
 * Execute gathers the target devices that have a MAC address into a dictionary keyed by ID. It
 * then runs count rounds in which Wol sends one packet per device over a shared broadcast
 * UdpClient, pausing interval seconds after each round and reporting progress as packets go out.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using System.Net;
using System.Net.Sockets;

using Galdezo.Json;

using Galdezo.Common;
using Galdezo.DAL;

namespace Galdezo.Server.BLL.TaskHandlers
{
	public class DeviceWOL : Task
	{
		#region Constructors

		public DeviceWOL(DAL.Task data) : base(data)
		{
		}

		#endregion
		#region Classes

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		private class Input
		{
			[JsonProperty]
			internal Guid[] devices;
			[JsonProperty]
			internal Guid? collection;

			/// <summary>
			/// Number of rounds and seconds of pause after each round; with the defaults each
			/// device gets two packets and the task sleeps six seconds in total.
			/// </summary>
			[JsonProperty]
			internal int count = 2;
			[JsonProperty]
			internal int interval = 3;
		}

		#endregion

		#region Methods
		
		private void Wol(UdpClient UDP, Device Device)
		{
			// The packet is six 0xFF bytes followed by the MAC sixteen times: 6 + 16 × 6 = 102
			// bytes.
			var _packet = new Byte[102];

			for (var _i = 0; _i < 6; _i++)
			{
				_packet[_i] = 0xFF;
				// The MAC must be 12 contiguous hex digits: byte i comes from characters 2i and
				// 2i+1, so for "001122334455" byte 2 is parsed from "22".
				_packet[6 + _i] = Byte.Parse(Device.Network.MAC.Substring(_i << 1, 2), global::System.Globalization.NumberStyles.HexNumber);
			}

			// The first MAC copy at offset 6 is duplicated 15 more times, at offsets 12 through
			// 96.
			for (var _i = 0; _i < 15; _i++)
			{
				Array.Copy(_packet, 6, _packet, 12 + _i * 6, 6);
			}

			IPAddress _address = IPAddress.Broadcast;
			// With IP and subnet known, the subnet's broadcast address is used; if computing it
			// throws, the packet goes to the limited broadcast address instead.
			if (Device.Network.IP != null && Device.Network.Subnet != null)
			{
				try
				{
					_address = Device.Network.IP.GetBroadcastAddress(Device.Network.Subnet);
				}
				catch { }
			}

			UDP.Send(_packet, _packet.Length, new IPEndPoint(_address, 9));
		}

		internal static DeviceWOL Create(
			EnvironmentContext Context, DeviceCollection Collection
		)
		{
			return (Collection.Parent as Zone).Tasks.Create<DeviceWOL>(Context,
				"Send wake-up for: " + Collection.Name + "",
				new Input { collection = Collection.ID }
			);
		}

		internal static DeviceWOL Create(
			EnvironmentContext Context, Device Device
		)
		{
			return (Device.Parent as Zone).Tasks.Create<DeviceWOL>(Context,
				"Send wake-up to: " + Device.Name + "",
				new Input { devices = new Guid[] { Device.ID } }
			);
		}

		internal static DeviceWOL Create(
			EnvironmentContext Context, Zone Zone, IEnumerable<Guid> Devices
		)
		{
			return Zone.Tasks.Create<DeviceWOL>(Context,
				"Send wake-up",
				new Input { devices = Devices.ToArray() }
			);
		}

		/// <summary>
		/// Executes the task.
		/// </summary>
		protected override void Execute()
		{
			// One broadcast-enabled client is created here and used for every packet the task
			// sends.
			var _udp = new UdpClient { EnableBroadcast = true };

			var _input = JsonSerializer.FromString<Input>(data.Settings);

			var _zone = Find<Zone>();
			if (_zone == null)
			{
				throw new InvalidOperationException("could not lookup zone");
			}

			var _devices = new Dictionary<Guid, Device>(32);

			Update(1);
			// An explicit device list takes precedence over a collection; duplicate IDs in the
			// list are looked up once, and unknown devices or devices without a MAC are skipped.
			if (_input.devices != null)
			{
				foreach (var _d in _input.devices)
				{
					if (!_devices.ContainsKey(_d))
					{
						var _device = _zone.Devices.Get(_d, Cache.CacheBehavior.Default, Cache.CacheAccess.Default);
						if (_device != null && _device.Network.MAC != null)
						{
							_devices.Add(_device.ID, _device);
						}
					}
				}
			}
			else if (_input.collection != null)
			{
				var _collection = _zone.Collections.Get(_input.collection.Value, Cache.CacheBehavior.Default, Cache.CacheAccess.Default);
				foreach (var _device in _collection.Members.List(Cache.CacheBehavior.Default, Cache.CacheAccess.Default))
				{
					if (_device != null && _device.Network.MAC != null)
					{
						_devices.Add(_device.ID, _device);
					}
				}
			}

			Update(20);

			var _i = 0;
			// With 3 devices and count 2, _sum is 6, so after the fourth packet progress is 4 / 6
			// × 80 = 53; with no qualifying device the inner loop never runs and no division
			// happens, though the pauses still do.
			var _sum = _devices.Count * _input.count;

			for (int _c = 0; _c < _input.count; _c++)
			{
				foreach (var _device in _devices)
				{
					Wol(_udp, _device.Value);
					global::System.Threading.Thread.Sleep(1);

					Update((int)((++_i / (float)_sum) * 80));
				}

				// The pause follows every round, the last one included.
				global::System.Threading.Thread.Sleep(_input.interval * 1000);
			}

			Completed();
		}

		#endregion
	}
}
