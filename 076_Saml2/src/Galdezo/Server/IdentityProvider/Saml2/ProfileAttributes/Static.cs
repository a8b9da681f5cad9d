/*
 * Profile attribute that returns a configured list of values, whoever the current user is.
 */
using System;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Server.DAL;
using GaldezoDAL = Galdezo.DAL;

namespace Galdezo.Server.IdentityProvider.Saml2.ProfileAttributes
{
    [RestResource, JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Static : ProfileAttribute
    {
        /// <summary>
        /// Must be present and non-null in REST input.
        /// </summary>
        [RestProperty(Required = true, Nullable = false)]
        public string[] Values { get; set; }
        public override string[] GetValues()
        {
            // Returns the stored array reference itself, not a copy.
            return Values;
        }
    }
}
