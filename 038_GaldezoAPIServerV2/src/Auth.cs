/*
 * Requests single sign-on from the server zone for the given auth type and parses the reply into a
 * session ID; a fault in the reply surfaces as FaultException.
 */
using System;
using Galdezo.Json;

namespace Galdezo.API.Server.V2
{
    public static class Auth
    {
        public static SSOResponse SSO(ApiContext context, AuthType type = AuthType.Default)
        {
            return (SSOResponse)ServerZone.SendAndParse(context, string.Format("SSO/${0}", type), null, typeof(SSOResponse));
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class SSOResponse : ResponseBase
        {
            [JsonProperty]
            public Guid sessionId;
        }
    }
}
