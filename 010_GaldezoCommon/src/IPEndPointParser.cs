using System.Net;

namespace Galdezo.Common
{
    public static class IPEndPointParser
    {
        public static bool TryParse(string addressWithPort, out IPEndPoint endpoint)
        {
            string addressPart = null;
            string portPart = null;
            endpoint = null;
            if (string.IsNullOrEmpty(addressWithPort))
                return false;
            var lastColonIndex = addressWithPort.LastIndexOf(':');
            // A colon at index 0 does not count, so ":80" is treated whole as an address and fails
            // to parse.
            if (lastColonIndex > 0)
            {
                var closingBracketIndex = addressWithPort.LastIndexOf(']');
                if (closingBracketIndex > 0)
                {
                    // Assumes the bracket opens at index 0. "[::1]:443" gives "::1" with port
                    // "443", while "[::1]" gives no port.
                    addressPart = addressWithPort.Substring(1, closingBracketIndex - 1);
                    if (closingBracketIndex < lastColonIndex)
                        portPart = addressWithPort.Substring(lastColonIndex + 1);
                }
                else
                {
                    var firstColonIndex = addressWithPort.IndexOf(':');
                    // Several colons without brackets mean a bare IPv6 address such as "fe80::1",
                    // so the whole text becomes the address.
                    if (firstColonIndex != lastColonIndex)
                    {
                        addressPart = addressWithPort;
                    }
                    else
                    {
                        addressPart = addressWithPort.Substring(0, firstColonIndex);
                        portPart = addressWithPort.Substring(firstColonIndex + 1);
                    }
                }
            }
            else
                addressPart = addressWithPort;
            if (!IPAddress.TryParse(addressPart, out var ip))
                return false;
            var port = 0;
            // A port that is not an integer makes the parse fail.
            if (portPart != null && !int.TryParse(portPart, out port))
                return false;
            endpoint = new IPEndPoint(ip, port);
            return true;
        }
    }
}
