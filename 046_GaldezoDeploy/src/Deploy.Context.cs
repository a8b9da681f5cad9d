/*
 * Serializable descriptions of who is running a deployment and from where. They cover the browser,
 * the location, the server session with its identity, and the operating-system user session.
 * DeployContext builds on ApiContext, which is created from a uri, and carries the user, session
 * and browser parts. The constructor sets only the user and session parts.
 */
using System;
using Galdezo.API.Server.V2;
using Galdezo.API.Server.V2.Common;
using Galdezo.Json;

namespace Galdezo.Deploy
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class BrowserContext
    {
        [JsonProperty]
        public int ID { get; set; }

        [JsonProperty]
        public string Name { get; set; }
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class LocationContext
    {
        [JsonProperty]
        public Guid ID { get; set; }

        [JsonProperty]
        public string Name { get; set; }
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class SessionContext
    {
        /// <summary>
        /// The private setter means only the constructors set this id from code.
        /// </summary>
        [JsonProperty]
        public Guid ID { get; private set; }

        [JsonProperty]
        public Identity Identity { get; set; }

        [JsonProperty]
        public bool HasRefreshed { get; set; }

        public SessionContext(Guid sessionId)
        {
            this.ID = sessionId;
        }

        /// <summary>
        /// A call with just a Guid binds to the one-argument constructor, because C# prefers the
        /// overload that needs no default arguments. This constructor therefore runs only when an
        /// identity is passed. It wraps a non-null identity string as a user-type Identity and
        /// leaves Identity null when the string is null.
        /// </summary>
        public SessionContext(Guid sessionId, string identity = null)
        {
            this.ID = sessionId;
            this.Identity = identity != null ? new Identity(IdentityType.User, identity) : null;
        }
    }

    /// <summary>
    /// Describes an operating-system user session; every value is fixed by the constructor and has
    /// a private setter.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class UserContext
    {
        [JsonProperty]
        public int SessionID { get; private set; }

        [JsonProperty]
        public string SessionSID { get; private set; }

        [JsonProperty]
        public string UserID { get; private set; }

        [JsonProperty]
        public string UserName { get; private set; }

        [JsonProperty]
        public string Language { get; private set; }

        public UserContext(int sessionId, string sessionSid, string userId, string username, string language)
        {
            this.SessionID = sessionId;
            this.SessionSID = sessionSid;
            this.UserID = userId;
            this.UserName = username;
            this.Language = language;
        }
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class DeployContext : ApiContext
    {
        [JsonProperty]
        public UserContext User { get; set; }

        [JsonProperty]
        public SessionContext Session { get; set; }

        [JsonProperty]
        public BrowserContext Browser { get; set; }

        /// <summary>
        /// Browser is not set here and stays null until assigned.
        /// </summary>
        public DeployContext(string uri, UserContext user = null, SessionContext session = null) : base(uri)
        {
            this.User = user;
            this.Session = session;
        }
    }
}
