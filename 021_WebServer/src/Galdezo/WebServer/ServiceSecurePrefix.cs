/*
 * Adds an X.509 certificate to a listening endpoint; the shorter constructors fill in port 443 or
 * any address.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Galdezo.WebServer;

public sealed class ServiceSecurePrefix : ServicePrefix
{
    public X509Certificate2 Certificate { get; }

    public ServiceSecurePrefix(IPAddress address, X509Certificate2 certificate) : this(address, 443, certificate)
    {
    }

    public ServiceSecurePrefix(int port, X509Certificate2 certificate) : this(IPAddress.Any, port, certificate)
    {
    }
    
    /// <summary>
    /// The base call passes no offloading port, so a secure prefix always has OffloadingPort 0.
    /// </summary>
    public ServiceSecurePrefix(IPAddress address, int port, X509Certificate2 certificate) : base(address, port)
    {
        Certificate = certificate;
    }
}
