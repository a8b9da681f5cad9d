/*
 * Event data carrying an OAuth2 token, which the constructor does not check for null.
 */
using Galdezo.OAuth2;

namespace Galdezo.Agent.BLL
{
    public class TokenUpdatedArgs : EventArgs
    {
        private readonly OAuth2Token token;

        internal TokenUpdatedArgs(OAuth2Token token) => this.token = token;

        public OAuth2Token Token => token;
    }
}
