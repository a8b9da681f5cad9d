/*
 * Wraps a parsed JWT claims set as typed access tokens for devices, the system, users, workspaces
 * and servers. The abstract base reads the exp and iat claims, throws ArgumentException if either
 * is absent, null or not parseable as a date, and checks validity against the current UTC time.
 * Each subclass constructor runs that base parsing first, then reads its own identifier claims and
 * parses them as GUIDs. The system token is built from an empty claims set with no dates.
 */
using Galdezo.Jwt;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Galdezo.Satellite.BLL {
    public abstract partial class AccessToken {
        /// <summary>
        /// Shared with subclasses and exposed read-only through Claims; holds either the
        /// constructor's claims set or a new empty one.
        /// </summary>
        protected readonly JwtClaimsSet claims;

        #region Properties
        private readonly DateTime issuedAt;
        private readonly DateTime expires;

        public abstract AccessTokenType Type { get; }

        public DateTime IssuedAt {
            get { return issuedAt; }
        }

        public DateTime Expires {
            get { return expires; }
        }

        /// <summary>
        /// True only strictly after Expires, so a token checked at exactly its expiry instant is
        /// neither expired nor invalid.
        /// </summary>
        public bool Expired {
            get { return DateTime.UtcNow > Expires; }
        }

        public IReadOnlyDictionary<string, object> Claims {
            get { return claims; }
        }

        /// <summary>
        /// Rejects a token whose issue time is still in the future, then accepts it while Expires
        /// is at or after now. Example: issued 10:00 and expiring 11:00, a check at 09:59 gives
        /// false, at 11:00 true, at 11:01 false.
        /// </summary>
        public bool Valid {
            get {
                DateTime now = DateTime.UtcNow;
                if ( now < IssuedAt )
                    return false;

                return Expires >= now;
            }
        }
        #endregion

        /// <summary>
        /// IssuedAt and Expires stay DateTime.MinValue here, so a token built this way always
        /// reports Valid false and Expired true.
        /// </summary>
        protected AccessToken() {
            this.claims = new JwtClaimsSet();
        }

        protected AccessToken( JwtClaimsSet claims ) {
            // The claim value is turned into text and parsed with the invariant culture, adjusted
            // to UTC; a value whose text is not a date fails TryParse and is rejected the same way
            // as a missing claim.
            if ( !( claims.TryGetValue( JwtClaimsSet.EXP, out object exp ) && exp != null && DateTime.TryParse( exp.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var expiresValue ) ) )
                throw new ArgumentException( @"JWT Claim exp not found or invalid", nameof( claims ) );
            this.expires = expiresValue;

            // The exp variable is reused here to hold the iat claim value.
            if ( !( claims.TryGetValue( JwtClaimsSet.IAT, out exp ) && exp != null && DateTime.TryParse( exp.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var issuedValue ) ) )
                throw new ArgumentException( @"JWT Claim iat not found or invalid", nameof( claims ) );
            this.issuedAt = issuedValue;

            // The claims are stored only after both dates parsed, so a throw above leaves no
            // partly built token.
            this.claims = claims;
        }
    }

    public class AccessTokenDevice : AccessToken {
        private readonly Guid deviceId;

        public override AccessTokenType Type {
            get { return AccessTokenType.Device; }
        }

        public Guid DeviceID {
            get { return deviceId; }
        }

        internal AccessTokenDevice( JwtClaimsSet claims ) : base( claims ) {
            // A missing or null claim throws ArgumentException; a present value whose text is not
            // a GUID makes Guid.Parse throw FormatException instead.
            if ( !( claims.TryGetValue( ClaimPropertyIdDevice, out object value ) && value != null ) )
                throw new ArgumentException( $@"Claim {ClaimPropertyIdDevice} not found", nameof( claims ) );
            deviceId = Guid.Parse( value.ToString() );
        }
    }

    public class AccessTokenSystem : AccessToken {
        public override AccessTokenType Type {
            get { return AccessTokenType.System; }
        }

        /// <summary>
        /// Uses the parameterless base constructor, so this token carries an empty claims set and
        /// default dates.
        /// </summary>
        internal AccessTokenSystem() {
        }
    }

    public class AccessTokenUser : AccessToken {
        private readonly Guid userId;
        #region Properties

        public override AccessTokenType Type {
            get { return AccessTokenType.User; }
        }

        public Guid UserID {
            get { return userId; }
        }
        #endregion

        public AccessTokenUser( JwtClaimsSet claims ) : base( claims ) {
            // Throws ArgumentException only when the claim is absent; the value's text must be a
            // GUID for Guid.Parse to succeed.
            if ( !claims.TryGetValue( ClaimPropertyIdUser, out object value ) )
                throw new ArgumentException( $@"Claim {ClaimPropertyIdUser} not found", nameof( claims ) );
            this.userId = Guid.Parse( value.ToString() );
        }
    }

    public class AccessTokenWorkspace : AccessToken {
        private readonly Guid workspaceId;
        private readonly Guid zoneId;
        private readonly Guid sessionId;

        public override AccessTokenType Type {
            get { return AccessTokenType.Workspace; }
        }

        public Guid WorkspaceID {
            get { return workspaceId; }
        }

        public Guid ZoneID {
            get { return zoneId; }
        }

        public Guid SessionID {
            get { return sessionId; }
        }

        public AccessTokenWorkspace( JwtClaimsSet claims ) : base( claims ) {
            // Claims are checked in the order zone, session, workspace, so the first absent or
            // null one names the exception.
            if ( claims.TryGetValue( ClaimPropertyIdZone, out object value ) && value != null ) {
                zoneId = Guid.Parse( value.ToString() );
            } else
                throw new ArgumentException( $@"Claim {ClaimPropertyIdZone} not found", nameof( claims ) );

            if ( claims.TryGetValue( ClaimPropertyIdSession, out value ) && value != null ) {
                sessionId = Guid.Parse( value.ToString() );
            } else
                throw new ArgumentException( $@"Claim {ClaimPropertyIdSession} not found", nameof( claims ) );

            if ( claims.TryGetValue( ClaimPropertyIdWorkspace, out value ) && value != null ) {
                workspaceId = Guid.Parse( value.ToString() );
            } else
                throw new ArgumentException( $@"Claim {ClaimPropertyIdWorkspace} not found", nameof( claims ) );
        }
    }

    public class AccessTokenServer : AccessToken {
        private readonly Guid? zoneId;
        private readonly Guid serverId;
        private readonly Guid systemId;

        public override AccessTokenType Type {
            get { return AccessTokenType.Server; }
        }

        public Guid? ZoneID {
            get { return zoneId; }
        }

        public Guid ServerID {
            get { return serverId; }
        }

        public Guid SystemID {
            get { return systemId; }
        }

        internal AccessTokenServer( JwtClaimsSet claims ) : base( claims ) {
            // Server and system IDs are required; the zone claim is optional and leaves ZoneID
            // null when absent or null.
            if ( claims.TryGetValue( ClaimPropertyIdServer, out object value ) ) {
                serverId = Guid.Parse( value.ToString() );
            } else
                throw new ArgumentException( $@"Claim {ClaimPropertyIdServer} not found", nameof( claims ) );

            if ( claims.TryGetValue( ClaimPropertyIdSystem, out value ) ) {
                systemId = Guid.Parse( value.ToString() );
            } else
                throw new ArgumentException( $@"Claim {ClaimPropertyIdSystem} not found", nameof( claims ) );

            if ( claims.TryGetValue( ClaimPropertyIdZone, out value ) && value != null )
                zoneId = Guid.Parse( value.ToString() );
        }
    }
}
