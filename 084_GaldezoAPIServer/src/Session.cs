/*
 * Holds process-wide client settings in static fields shared by every ApiContext and forwards
 * session-id access to ZoneInfo. Changing LoadBalancing triggers ZoneInfo.Refresh, while
 * ServerValidation is only a stored flag.
 */
using System;

using Galdezo.API.Common;
using Galdezo.Cache;

namespace Galdezo.API.Server
{
    public static class Session
    {
        private static LoadBalanceMode loadBalancing = LoadBalanceMode.DNS;
        private static bool serverValidation = true;

        #region Properties

        public static LoadBalanceMode LoadBalancing
        {
            get
            {
                return loadBalancing;
            }
            set
            {
                // Assigning the mode that is already set does nothing and does not call Refresh.
                if ( loadBalancing != value )
                {
                    loadBalancing = value;
                    ZoneInfo.Refresh();
                }
            }
        }

        public static bool ServerValidation
        {
            get
            {
                return serverValidation;
            }
            set
            {
                serverValidation = value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reads the session Guid that ZoneInfo holds for this context; the nullable return type
        /// allows for no session.
        /// </summary>
        public static Guid? Get( ApiContext context )
        {
            return ZoneInfo.GetGlobalSession(context);
        }

        public static void Set(ApiContext context, Guid sessionId )
        {
            ZoneInfo.SetGlobalSession(context, sessionId);
        }

        #endregion
    }
}
