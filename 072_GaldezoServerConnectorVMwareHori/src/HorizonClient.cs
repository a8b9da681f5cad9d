using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Galdezo.Json;

namespace Galdezo.Server.Connector.VMwareHorizon
{
    /// <summary>
    /// The types of the resources the connector builds from the pools.
    /// </summary>
    internal static class ResourceType
    {
        internal const string Webapp = "webapp";
        internal const string Desktop = "desktop";
    }

    /// <summary>
    /// The action types the connector's packages use.
    /// </summary>
    internal static class ConnectorType
    {
        internal static class Package
        {
            internal const string ID = "package";
        }
    }

    /// <summary>
    /// Client of the Horizon Connection Server's REST API: logs in with the connector's credentials
    /// and reads the application and desktop pools, their icons and entitlements, and the AD
    /// identities the entitlements name.
    /// </summary>
    internal class HorizonClient
    {
        private readonly Uri url;
        private readonly NetworkCredential credentials;
        private string accessToken;

        internal HorizonClient(Uri url, NetworkCredential credentials)
        {
            this.url = url;
            this.credentials = credentials;
        }

        internal IEnumerable<ApplicationPoolInfo> GetApplicationPools() => Get<List<ApplicationPoolInfo>>("/rest/inventory/v1/application-pools");

        internal IEnumerable<ApplicationIcon> GetApplicationIcons(string applicationPoolId) => Get<List<ApplicationIcon>>("/rest/inventory/v1/application-icons?application_pool_id=" + Uri.EscapeDataString(applicationPoolId));

        internal IEnumerable<DesktopPoolInfo> GetDesktopPools() => Get<List<DesktopPoolInfo>>("/rest/inventory/v1/desktop-pools");

        internal EntitlementInfo GetApplicationEntitlements(string applicationPoolId) => Get<EntitlementInfo>("/rest/entitlements/v1/application-pools/" + Uri.EscapeDataString(applicationPoolId));

        internal EntitlementInfo GetDesktopEntitlements(string desktopPoolId) => Get<EntitlementInfo>("/rest/entitlements/v1/desktop-pools/" + Uri.EscapeDataString(desktopPoolId));

        internal IdentityInfo GetSIDInfo(string sid) => Get<IdentityInfo>("/rest/external/v1/ad-users-or-groups/" + Uri.EscapeDataString(sid));

        private void Login()
        {
            var login = new Dictionary<string, object>
            {
                ["domain"] = credentials.Domain,
                ["username"] = credentials.UserName,
                ["password"] = credentials.Password
            };

            using (var response = Send("POST", "/rest/login", login, null))
            using (var stream = response.GetResponseStream())
            {
                var tokens = JsonSerializer.FromStream(stream) as Dictionary<string, object>;
                accessToken = tokens != null && tokens.TryGetValue("access_token", out var token) ? token as string : null;
            }

            if (accessToken == null)
                throw new WebException("Horizon login returned no access token.");
        }

        private T Get<T>(string path) where T : class
        {
            if (accessToken == null)
                Login();

            HttpWebResponse response;
            try
            {
                response = Send("GET", path, null, accessToken);
            }
            catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
            {
                // The session expired: log in again once.
                Login();
                response = Send("GET", path, null, accessToken);
            }

            using (response)
            using (var stream = response.GetResponseStream())
            {
                return JsonSerializer.FromStream<T>(stream);
            }
        }

        private HttpWebResponse Send(string method, string path, object body, string token)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(url, path));
            request.Method = method;
            request.Accept = "application/json";
            if (token != null)
                request.Headers["Authorization"] = "Bearer " + token;

            if (body != null)
            {
                request.ContentType = "application/json";
                using (var stream = request.GetRequestStream())
                    JsonSerializer.ToStream(body, stream);
            }

            return (HttpWebResponse)request.GetResponse();
        }
    }
}
