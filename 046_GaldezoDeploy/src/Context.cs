/*
 * Holds user, session, location and browser data under opt-in JSON serialization, so only members
 * marked JsonProperty are written; the constructor hands the uri to the base class.
 */
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.Deploy
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Context : ApiContext
    {
        [JsonProperty]
        public UserContext User { get; set; }
        [JsonProperty]
        public SessionContext Session { get; set; }
        [JsonProperty]
        public LocationContext Location { get; set; }
        [JsonProperty]
        public BrowserContext Browser { get; set; }

        /// <summary>
        /// Location and Browser are not set here and stay null until assigned.
        /// </summary>
        public Context(string uri, UserContext user = null, SessionContext session = null) : base(uri)
        {
            this.User = user;
            this.Session = session;
        }
    }
}
