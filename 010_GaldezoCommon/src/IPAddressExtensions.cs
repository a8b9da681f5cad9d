/*
 * Computes network and broadcast addresses byte by byte from an address and a mask, for IPv4 or
 * IPv6. It also builds masks from prefix lengths and tests whether two addresses share a network.
 * Match compares the network addresses both sides produce under the same mask, and the string
 * overload parses its arguments first.
 */
using System.Net;

namespace Galdezo.Common
{
    public static class IPAddressExtensions
    {
        public static IPAddress GetNetworkAddress(this IPAddress address, IPAddress subnet)
        {
            var addressBytes = address.GetAddressBytes();
            var subnetBytes = subnet.GetAddressBytes();
            // Mixing address families, such as IPv4 with an IPv6 mask, gives null.
            if (addressBytes.Length != subnetBytes.Length)
                return null;
            var networkAddress = new byte[addressBytes.Length];
            for (var index = 0; index < networkAddress.Length; ++index)
                networkAddress[index] = (byte)(addressBytes[index] & subnetBytes[index]);
            return new IPAddress(networkAddress);
        }

        public static IPAddress GetBroadcastAddress(this IPAddress address, IPAddress subnet)
        {
            var addressBytes = address.GetAddressBytes();
            var subnetBytes = subnet.GetAddressBytes();
            if (addressBytes.Length != subnetBytes.Length)
                return null;
            var broadcastAddress = new byte[addressBytes.Length];
            for (var index = 0; index < broadcastAddress.Length; ++index)
                broadcastAddress[index] = (byte)(addressBytes[index] | ~subnetBytes[index]);
            return new IPAddress(broadcastAddress);
        }

        public static bool Match(this IPAddress address2, IPAddress address, IPAddress subnet)
        {
            var networkAddress1 = GetNetworkAddress(address, subnet);
            var networkAddress2 = GetNetworkAddress(address2, subnet);
            // Static Equals compares address values and also returns true when both sides are
            // null.
            return Equals(networkAddress1, networkAddress2);
        }

        public static IPAddress GetSubnetMask(this IPAddress ipAddress, int prefixLength)
        {
            // Only the family of ipAddress is used here, and it chooses 4 or 16 bytes.
            var length = ipAddress.GetAddressBytes().Length;
            var addressBytes = new byte[length];
            for (var index = 0; index < length; ++index)
            {
                // Each byte consumes 8 prefix bits. A /20 gives 255, 255, then 240 (255 << 4
                // truncated to a byte), then 0 once the count goes negative.
                if (prefixLength < 0)
                    addressBytes[index] = 0;
                else if (prefixLength < 8)
                    addressBytes[index] = (byte)(byte.MaxValue << 8 - prefixLength);
                else
                    addressBytes[index] = byte.MaxValue;
                prefixLength -= 8;
            }
            return new IPAddress(addressBytes);
        }

        public static bool Match(this IPAddress address, string network, string subnet)
        {
            var networkAddress = IPAddress.Parse(network);
            var subnetMask = IPAddress.Parse(subnet);
            return Match(address, networkAddress, subnetMask);
        }
    }
}
