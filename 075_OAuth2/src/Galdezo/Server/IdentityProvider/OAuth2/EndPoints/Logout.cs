/*
 * Collects front-channel logout targets for the clients recorded in a user's session, and clears
 * those client records. GetLogoutActions scans session data entries whose keys begin with the
 * client-session prefix. It resolves the provider and client from GUIDs embedded in each key and
 * turns each valid client with a logout URL into a LogoutAction. The lookups run under the system
 * environment scope, but the zone is read from the caller's context first. Matched entries are
 * removed from the session after the scan, and the session is committed only when something was
 * removed.
 */
using System.Collections.Generic;
using Galdezo.Server.Auth;
using Galdezo.Server.BLL;
using static Galdezo.Server.Auth.SLO;

namespace Galdezo.Server.IdentityProvider.OAuth2.EndPoints
{
    public static class Logout
    {
        internal static IEnumerable<LogoutAction> GetLogoutActions(Session session)
        {
            var result = new List<LogoutAction>();
            if (session != null)
            {
                // Read before entering the system scope, so provider lookups inside the scope
                // still use the caller's zone.
                var zone = EnvironmentContext.Current.Zone;
                using (new EnvironmentScope(EnvironmentContext.System))
                {
                    // Keys are collected here and removed after the loop, because removing entries
                    // during the foreach over session.Data could invalidate the enumerator.
                    var removeSessions = new List<string>();
                    foreach (var sessionObject in session.Data)
                        try
                        {
                            if (!sessionObject.Key.StartsWith(ClientSession.SessionObjectName))
                                continue;
                            var s = sessionObject.Value as ClientSession;
                            if (s == null)
                                continue;
                            // The key is read as a 36-character provider GUID at offset 20 and a
                            // client GUID from offset 57. A short or malformed key throws here;
                            // the empty catch then skips that entry and leaves it in the session.
                            var provider = zone.IdentityProviders.Get(System.Guid.Parse(sessionObject.Key.Substring(20, 36))) as Provider;
                            if (provider == null)
                                continue;
                            var client = provider.GetClient(System.Guid.Parse(sessionObject.Key.Substring(57)));
                            if (client == null)
                                continue;
                            // Invalid client sessions are removed from the session without
                            // producing a logout action.
                            if(! s.IsValid)
                            {
                                removeSessions.Add(sessionObject.Key);
                                continue;
                            }

                            if (!string.IsNullOrEmpty(client.LogoutUrl))
                            {
                                result.Add(new LogoutAction()
                                {
                                    Name = client.Name,
                                    DisplayName = client.Name,
                                    Id = client.ID.ToString(),
                                    Url = client.LogoutUrl,
                                    Secure = true,
                                    EmbeddedSupported = client.EmbeddedLogoutSupported,
                                    Reporting = false,
                                    NeedSession = false
                                });
                            }

                            // Valid entries are removed whether or not a logout URL produced an
                            // action.
                            removeSessions.Add(sessionObject.Key);
                        }
                        catch
                        {
                        }

                    foreach (var removeSession in removeSessions)
                        SessionHelper.RemoveDataObject(session, removeSession);

                    if (removeSessions.Count > 0)
                        session.Commit();
                }
            }

            return result;
        }

        public static void HandleRequest(WebServer.HttpContext httpContext, BLL.EnvironmentContext context, Provider server)
        {

        }
    }
}
