/*
 * Combinable bit flags for IP and hostname; All sets the low eight bits, so it includes both.
 */
using System;

namespace Galdezo.WebServer
{
    [Flags]
    public enum CertificateBindingsQueryFlags
    {
        None = 0,
        IP = 1,
        Hostname = 2,
        All = 0xFF,
    }
}
