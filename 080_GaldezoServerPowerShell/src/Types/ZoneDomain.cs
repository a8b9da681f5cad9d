/*
 * Wraps an API zone domain, forwarding its host, default flag and ACME settings, and converting
 * its certificate once at construction into a Types.Certificate.
 */
using System;
using APIZoneDomain = Galdezo.API.Server.V3.ZoneDomain;

namespace Galdezo.Server.PowerShell.Types
{
    public class ZoneDomain : Entity<Guid>
    {
        private readonly APIZoneDomain _data;

        private readonly Certificate _certificate;

        public string Name => _data.Name;

        public bool Enabled => _data.Enabled;

        public bool Default => _data.Default; 

        public string VirtualHost => _data.VirtualHost;

        public string Description => _data.Description; 

        public Certificate Certificate => _certificate;

        public bool AcmeEnabled => _data.AcmeEnabled;

        public API.Server.V3.AcmeProvider AcmeProvider => _data.AcmeProvider;

        public string[] AcmeContacts => _data.AcmeContacts;

        internal ZoneDomain(APIZoneDomain data) : base(data.ID)
        {
            _data = data;

            // Casting to object makes the null test a plain reference check that skips any !=
            // operator the certificate type might define. A missing certificate leaves Certificate
            // null instead of wrapping null.
            _certificate = (object)data.Certificate != null ? new Types.Certificate(data.Certificate) : null;
        }

        internal APIZoneDomain GetData()
        {
            return _data;
        }
    }
}
