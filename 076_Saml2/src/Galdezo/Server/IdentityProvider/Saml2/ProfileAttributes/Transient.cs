/*
 * Profile attribute that yields one new random GUID string per call, unrelated to the user.
 */
using System;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Server.DAL;
using GaldezoDAL = Galdezo.DAL;

namespace Galdezo.Server.IdentityProvider.Saml2.ProfileAttributes
{
    [RestResource, JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Transient : ProfileAttribute
    {
        public override string[] GetValues()
        {
            // Unlike the user-based attributes, this needs no context or user, so it never returns
            // null.
            return new string[] { Guid.NewGuid().ToString() };
        }
    }
}
