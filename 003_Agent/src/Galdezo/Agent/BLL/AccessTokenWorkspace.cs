/*
 * Workspace access token: on top of the base time checks it requires three claims, parses each as
 * a Guid and exposes them as WorkspaceID, ZoneID and SessionID. The base constructor runs first,
 * so this.token is already stored when the claims here are read, and a token with bad times fails
 * before any of these claims is looked at.
 */
namespace Galdezo.Agent.BLL
{
    using System;

    /// <summary>
    /// Left unsealed; DefaultWorkspaceToken derives from it without adding checks.
    /// </summary>
    public class AccessTokenWorkspace : AccessToken
    {
        private global::System.Guid WorkspaceID_backing;
        private global::System.Guid ZoneID_backing;
        private global::System.Guid SessionID_backing;
        public override TokenType Type
        {
            get
            {
                return TokenType.Workspace;
            }
        }

        public global::System.Guid WorkspaceID
        {
            get
            {
                return WorkspaceID_backing;
            }
            private set
            {
                WorkspaceID_backing = value;
            }
        }

        public global::System.Guid ZoneID
        {
            get
            {
                return ZoneID_backing;
            }
            private set
            {
                ZoneID_backing = value;
            }
        }

        public global::System.Guid SessionID
        {
            get
            {
                return SessionID_backing;
            }
            private set
            {
                SessionID_backing = value;
            }
        }

        internal AccessTokenWorkspace(global::Galdezo.Jwt.JsonWebToken token) : base(token)
        {
            object value;
            // Claims are checked in the order workspace, zone, session. The first one that is
            // missing or null throws ArgumentException, and all three pass the same parameter
            // name. A present value whose text is not a valid Guid makes Guid.Parse throw
            // FormatException instead. Since the properties are set one by one, a failure on the
            // zone or session claim abandons an object whose earlier IDs were already assigned.
            if (!this.token.Claims.TryGetValue(StringDecoder.DecodeString("", 57456), out value) || value == null)
            {
                throw new global::System.ArgumentException(StringDecoder.DecodeString("", 57923), StringDecoder.DecodeString("", 63208));
            }
            WorkspaceID = global::System.Guid.Parse(value.ToString());

            if (!this.token.Claims.TryGetValue(StringDecoder.DecodeString("", 62910), out value) || value == null)
            {
                throw new global::System.ArgumentException(StringDecoder.DecodeString("", 60142), StringDecoder.DecodeString("", 63208));
            }
            ZoneID = global::System.Guid.Parse(value.ToString());

            if (!this.token.Claims.TryGetValue(StringDecoder.DecodeString("", 63659), out value) || value == null)
            {
                throw new global::System.ArgumentException(StringDecoder.DecodeString("", 59107), StringDecoder.DecodeString("", 63208));
            }
            SessionID = global::System.Guid.Parse(value.ToString());
        }
    }
}
