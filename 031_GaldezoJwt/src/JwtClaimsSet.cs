using System.Collections.Generic;

namespace Galdezo.Jwt
{
    /// <summary>
    /// The claims of a JSON web token, by claim name.
    /// </summary>
    public class JwtClaimsSet : Dictionary<string, object>
    {
        public const string EXP = "exp";
        public const string IAT = "iat";

        public JwtClaimsSet()
        {
        }

        public JwtClaimsSet(IDictionary<string, object> claims)
            : base(claims)
        {
        }
    }
}
