/*
 * Wraps an API zone, exposing its host settings together with HSTS, Content Security Policy and
 * CORS options read live from the wrapped object. The license is the only member converted at
 * construction, so License keeps that one wrapper for the life of this object.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class Zone : Entity<Guid>
    {
        private readonly API.Server.V3.Zone _data;

        private readonly GaldezoLicense _license;

        public string Name => _data.Name;

        public bool Enabled => _data.Enabled;

        public bool Primary => _data.Primary;

        public string VirtualHost => _data.VirtualHost;

        public string Description => _data.Description;

        public DateTime? LastLogin => _data.LastLogin;

        public GaldezoLicense License => _license;

        public bool HstsEnabled => _data.HstsEnabled;

        /// <summary>
        /// HstsMaxAge is exposed as a plain int; no range check or unit conversion happens in this
        /// wrapper.
        /// </summary>
        public int HstsMaxAge => _data.HstsMaxAge;

        public bool HstsPreload => _data.HstsPreload;

        public bool HstsIncludeSubDomains => _data.HstsIncludeSubDomains;

        /// <summary>
        /// The Csp and Cors members are forwarded one to one; none is validated or combined here.
        /// </summary>
        public bool CspEnforce => _data.CspEnforce;

        public bool CspReporting => _data.CspReporting;

        public Uri CspReportingUrl => _data.CspReportingUrl;

        public bool CspForceSecure => _data.CspForceSecure;

        public List<string> CspFrameSites => _data.CspFrameSites;

        public bool CorsAuthEnabled => _data.CorsAuthEnabled;

        public List<string> CorsAuthSites => _data.CorsAuthSites;

        internal Zone(API.Server.V3.Zone data) : base(data.ID)
        {
            _data = data;
            // The license is wrapped once; a new GaldezoLicense is always created, even when
            // data.License is null.
            _license = new GaldezoLicense(data.License);
        }

        internal API.Server.V3.Zone GetData()
        {
            return _data;
        }
    }
}
