namespace Galdezo.WebServer
{
    /// <summary>
    ///   An address the listener binds: port, IP ("*" for all), TLS with its certificate, and the
    ///   ports plain requests are redirected to or that a TLS-offloading proxy presents.
    /// </summary>
    internal sealed class ListenerPrefix
    {
        public ushort Port { get; }
        public string Ip { get; }
        public bool Secure { get; }
        public string Cert { get; }
        public bool CertRequired { get; }
        public ushort RedirectPort { get; }
        public ushort OffloadingPort { get; }

        // Behind a TLS-offloading proxy the port itself is reached over plain HTTP.
        public string Prefix => (Secure && OffloadingPort == 0 ? "https" : "http") + "://" + Ip + ":" + Port + "/";

        public ListenerPrefix(ushort port, string ip, bool secure, string cert, bool certRequired, ushort redirectPort, ushort offloadingPort)
        {
            Port = port;
            Ip = ip;
            Secure = secure;
            Cert = cert;
            CertRequired = certRequired;
            RedirectPort = redirectPort;
            OffloadingPort = offloadingPort;
        }
    }
}
