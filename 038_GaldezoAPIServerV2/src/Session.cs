/*
 * Public entry for process-wide request settings and for the session ID, which is kept as a cookie
 * on the context's zone.
 */
using System;
using System.Net.NetworkInformation;
using Galdezo.Cache;
using Galdezo.Logger;

namespace Galdezo.API.Server.V2
{
    public static class Session
    {
        private static LoadBalanceMode _loadBalancing = LoadBalanceMode.DNS;
        private static bool _serverValidation = false;

        public static LoadBalanceMode LoadBalancing
        {
            get => _loadBalancing;
            set
            {
                // Setting the current mode again does nothing. A change calls InvalidateZones,
                // which reads the new value, so cached zones are expired only when switching to
                // DNS.
                if (value == _loadBalancing)
                    return;

                _loadBalancing = value;
                ServerZone.InvalidateZones();
            }
        }
        public static bool ServerValidation
        {
            get => _serverValidation;
            set => _serverValidation = value;
        }

        public static Guid? Get(ApiContext context)
            => ServerZone.GetSessionId(context);

        public static void Set(ApiContext context, Guid sessionId)
            => ServerZone.SetSessionId(context, sessionId);
    }
}
