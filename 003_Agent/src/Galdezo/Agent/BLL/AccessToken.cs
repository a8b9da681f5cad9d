/*
 * Base for access tokens: it takes issue and expiry times from a JWT's claims, keeps the JWT for
 * claim lookup and text form, and offers IsCurrent as a validity check with ten minutes of slack
 * on each side. Subclasses supply Type and either pass a JWT to the checking constructor or use
 * the parameterless one, which has no JWT and no expiry.
 */
namespace Galdezo.Agent.BLL
{
    using System;

    using System.Collections.Generic;

    public abstract class AccessToken
    {
        protected global::Galdezo.Jwt.JsonWebToken token;
        private global::System.DateTime IssuedAt_backing;
        private global::System.DateTime Expires_backing;

        public abstract TokenType Type
        {
            get;
        }

        public global::System.DateTime IssuedAt
        {
            get
            {
                return IssuedAt_backing;
            }
            private set
            {
                IssuedAt_backing = value;
            }
        }

        public global::System.DateTime Expires
        {
            get
            {
                return Expires_backing;
            }
            private set
            {
                Expires_backing = value;
            }
        }

        public global::System.Collections.Generic.IReadOnlyDictionary<System.String, System.Object> Claims
        {
            get
            {
                return token.Claims;
            }
        }

        public bool IsCurrent
        {
            get
            {
                var now = global::System.DateTime.UtcNow;
                // Allows ten minutes of clock skew each way: a token issued five minutes ahead of
                // now passes, as does one that expired nine minutes ago, but eleven minutes past
                // expiry fails.
                return now.AddMinutes(10) >= IssuedAt && Expires >= now.AddMinutes(-10);
            }
        }

        /// <summary>
        /// IssuedAt is now and Expires is DateTime.MaxValue, so both IsCurrent tests always pass
        /// for such a token.
        /// </summary>
        protected AccessToken()
        {
            IssuedAt = global::System.DateTime.UtcNow;
            Expires = global::System.DateTime.MaxValue;
            token = null;
        }

        protected AccessToken(global::Galdezo.Jwt.JsonWebToken token)
        {
            object value;
            global::System.DateTime expires;
            // Expiry is checked before issued-at, and each uses the same rule. A missing claim, a
            // null value or text that fails invariant-culture parsing throws ArgumentException.
            // Parsed times are adjusted to UTC to match the UtcNow comparisons in IsCurrent.
            if (!token.Claims.TryGetValue(StringDecoder.DecodeString("", 60749), out value) || value == null ||
                !global::System.DateTime.TryParse(value.ToString(), global::System.Globalization.CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.AdjustToUniversal, out expires))
            {
                throw new global::System.ArgumentException(StringDecoder.DecodeString("", 60141), StringDecoder.DecodeString("", 61672));
            }
            Expires = expires;

            global::System.DateTime issuedAt;
            if (!token.Claims.TryGetValue(StringDecoder.DecodeString("", 58926), out value) || value == null ||
                !global::System.DateTime.TryParse(value.ToString(), global::System.Globalization.CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.AdjustToUniversal, out issuedAt))
            {
                throw new global::System.ArgumentException(StringDecoder.DecodeString("", 61204), StringDecoder.DecodeString("", 61672));
            }
            IssuedAt = issuedAt;
            // Stored last, so a JWT whose time claims fail either check is never kept.
            this.token = token;
        }

        public override string ToString()
        {
            return token.ToString();
        }
    }
}
