/*
 * Holds a device's host name, IP address, subnet and MAC as a read-only REST resource, built from
 * a device record or from explicit values.
 */
using System.Net;
using Galdezo.Rest;

using DAL = Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class DeviceNetwork
    {
        #region Constructor

        internal DeviceNetwork(DAL.Device data)
        {
            FQDN = data.FQDN;
            // A null address string stays null; any other string must parse as an IP address, or
            // IPAddress.Parse throws a FormatException.
            IP           = data.IP     != null ? IPAddress.Parse(data.IP)     : null;
            Subnet       = data.Subnet != null ? IPAddress.Parse(data.Subnet) : null;
            MAC = data.MAC;
        }

        public DeviceNetwork( string fqdn, IPAddress ip, IPAddress subnet, string mac )
        {
            FQDN = fqdn;
            IP           = ip;
            Subnet       = subnet;
            MAC = mac;
        }

        #endregion

        #region Properties

        [RestProperty(Searchable = true )] public string FQDN { get; }
        [RestProperty()] public IPAddress IP { get; }
        [RestProperty()] public IPAddress Subnet { get; }
        [RestProperty()] public string MAC { get; }
        
        #endregion
    }
}
