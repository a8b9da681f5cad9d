namespace Galdezo.Satellite.BLL {
    public abstract partial class AccessToken {
        // The claims the tokens carry; the user's is the one Tokens.UserAccessToken writes.
        protected const string ClaimPropertyIdUser = ApiConstants.AccessTokenFieldAccessToken;
        protected const string ClaimPropertyIdDevice = "dev";
        protected const string ClaimPropertyIdZone = "zid";
        protected const string ClaimPropertyIdSession = "ses";
        protected const string ClaimPropertyIdWorkspace = "wid";
        protected const string ClaimPropertyIdServer = "srv";
        protected const string ClaimPropertyIdSystem = "sid";
    }
}
