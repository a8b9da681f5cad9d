/*
 * Holds the IP address and port a service listens on, plus an offloading port; the shorter
 * constructors fill in port 80 or any address.
 */
using System.Net;

namespace Galdezo.WebServer;

public class ServicePrefix
{
    public IPAddress Address { get; }
    public int Port { get; }
    public ushort OffloadingPort { get; }

    public ServicePrefix(IPAddress address) : this(address, 80)
    {
    }

    public ServicePrefix(int port) : this(IPAddress.Any, port)
    {
    }
    
    /// <summary>
    /// OffloadingPort is 0 unless a value is passed.
    /// </summary>
    public ServicePrefix(IPAddress address, int port, ushort offloadingPort = 0)
    {
        Address = address;
        Port = port;
        OffloadingPort = offloadingPort;
    }
}
