using System;
using System.Net;

namespace Galdezo.WebServer {
    public abstract class CertificateBinding {
        private readonly int port;
        private readonly string thumbprint;
        private readonly string store;

        public int Port => port;
        public string Thumbprint => thumbprint;
        public string Store => store;

        protected CertificateBinding(int port, string thumbprint, string store) {
            this.port = port;
            this.thumbprint = thumbprint ?? throw new ArgumentNullException(nameof(thumbprint));
            this.store = store ?? "My";
        }
    }

    public class CertificateBindingIP : CertificateBinding {
        private readonly IPAddress address;

        public IPAddress Address => address;

        public CertificateBindingIP(IPEndPoint endPoint, string thumbprint) : this(endPoint.Address, endPoint.Port, thumbprint, "My") { }
        public CertificateBindingIP(IPEndPoint endPoint, string thumbprint, string store) : this(endPoint.Address, endPoint.Port, thumbprint, store) { }
        public CertificateBindingIP(IPAddress address, int port, string thumbprint) : this(address, port, thumbprint, "My") { }
        public CertificateBindingIP(IPAddress address, int port, string thumbprint, string store) : base(port, thumbprint, store) {
            this.address = address;
        }
    }

    public class CertificateBindingName : CertificateBinding {
        private readonly string hostname;

        public string Hostname => hostname;

        public CertificateBindingName(string hostname, int port, string thumbprint) : this(hostname, port, thumbprint, "My") { }
        public CertificateBindingName(string hostname, int port, string thumbprint, string store) : base(port, thumbprint, store) {
            this.hostname = hostname;
        }
    }
}
