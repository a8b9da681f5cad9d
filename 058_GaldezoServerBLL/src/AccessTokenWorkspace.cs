/*
 * Wraps a JWT claims set as a workspace-scoped access token. The base class reads the claims, then
 * the constructor requires a "_WKS" claim and parses it into the workspace GUID. ContentToken asks
 * the current zone's token service for a further token for the current session, with lifetime 1800
 * and GET access to six Workspace paths only, and keeps it in a field.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Galdezo.Jwt;
using Galdezo.Logger;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    public class AccessTokenWorkspace:AccessTokenUser
    {
        public override TokenType Type => TokenType.Workspace;

        private string contentToken;
        private readonly Guid id;

        public Guid WorkspaceID => id;

        /// <summary>
        /// A null result, such as when there is no current context or zone, is not stored, so the
        /// next read calls the service again.
        /// </summary>
        public string ContentToken
            => contentToken ?? (contentToken=EnvironmentContext.Current?.Zone?.Tokens.AccessTokenWorkspace(EnvironmentContext.Current.Session, 1800,
                new AccessTokenPermission[]
                {
                    new AccessTokenPermission {method = RestMethodType.GET, path="Workspace/Software"},
                    new AccessTokenPermission {method = RestMethodType.GET, path="Workspace/Apps"},
                    new AccessTokenPermission {method = RestMethodType.GET, path="Workspace/Services"},
                    new AccessTokenPermission {method = RestMethodType.GET, path="Workspace/Shares"},
                    new AccessTokenPermission {method = RestMethodType.GET, path="Workspace/Printers"},
                    new AccessTokenPermission {method = RestMethodType.GET, path="Workspace/Devices"}
                }));

        internal AccessTokenWorkspace(JwtClaimsSet token) : base(token)
        {
            // A missing claim and a claim whose value is null both throw. A value that is not GUID
            // text fails later in Guid.Parse with a FormatException.
            if (!token.TryGetValue("_WKS", out object workspaceID) || workspaceID == null)
            {
                throw new ArgumentException("Command not allowed with this token configuration", "InvalidWorkspace");
            }

            id = Guid.Parse(workspaceID.ToString());
        }
    }
}
