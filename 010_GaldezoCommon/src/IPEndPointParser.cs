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
            var indexOf = addressWithPort.LastIndexOf(':');
            if (indexOf > 0)
            {
                var startIndex1 = addressWithPort.LastIndexOf(']');
                if (startIndex1 > 0)
                {
                    addressPart = addressWithPort.Substring(1, startIndex1 - 1);
                    if (startIndex1 < indexOf)
                        portPart = addressWithPort.Substring(indexOf + 1);
                }
                else
                {
                    var startIndex2 = addressWithPort.IndexOf(':');
                    if (startIndex2 != indexOf)
                    {
                        addressPart = addressWithPort;
                    }
                    else
                    {
                        addressPart = addressWithPort.Substring(0, startIndex2);
                        portPart = addressWithPort.Substring(startIndex2 + 1);
                    }
                }
            }
            else
                addressPart = addressWithPort;
            if (!IPAddress.TryParse(addressPart, out var ip))
                return false;
            var port = 0;
            if (portPart != null && !int.TryParse(portPart, out port))
                return false;
            endpoint = new IPEndPoint(ip, port);
            return true;
        }
    }
}
