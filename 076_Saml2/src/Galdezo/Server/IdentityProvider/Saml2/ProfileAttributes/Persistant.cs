/*
 * Profile attribute whose single value is the current user's ID, so one user gets the same value
 * on each call.
 */
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Server.BLL;
using Galdezo.Server.DAL;
using GaldezoDAL = Galdezo.DAL;

namespace Galdezo.Server.IdentityProvider.Saml2.ProfileAttributes
{
    [RestResource, JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Persistant : ProfileAttribute
    {
        public override string[] GetValues()
        {
       		// Returns null, not an empty array, when there is no context or user.
       		if (EnvironmentContext.Current?.User == null)
       			return null;
       		
            return new string[] { EnvironmentContext.Current.User.ID };
        }
    }
}
