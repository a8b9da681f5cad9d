using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Galdezo.Json;

namespace Galdezo.Citrix
{
	/// <summary>
	/// API for accessing web interface resource lists.
	/// </summary>
	public class WebAPI
	{
		/// <summary>
		/// Base URI for web interface, where <c>CitrixWebReceiver.exe</c> is located.
		/// </summary>
		public Uri BaseURI { get; private set; }

		/// <summary>
		/// URI for accessing Curl interface, where requests are submitted. Determined after authentication.
		/// </summary>
		private Uri CurlURI;

		/// <summary>
		/// Network credentials for accessing web interface.
		/// </summary>
		private NetworkCredential Credentials;

		/// <summary>
		/// True if negotiate should be attempted first.
		/// </summary>
		private bool AuthPreferNegotiate = false;

		/// <summary>
		/// Cookies received from server, used to maintain state.
		/// </summary>
		private CookieCollection Cookies = new CookieCollection();

		/// <summary>
		/// Creates API for the web interface at the given address.
		/// </summary>
		/// <param name="uri">Base address of the web interface</param>
		/// <param name="credentials">Credentials used to log in</param>
		public WebAPI(string uri, NetworkCredential credentials)
		{
			BaseURI = new Uri(uri + (uri.EndsWith("/") ? "" : "/"));
			Credentials = credentials;
		}

		/// <summary>
		/// Clear reusable operation status (cookies).
		/// </summary>
		private void ClearOperation()
		{
			// Clear any existing cookies, if any
			AuthPreferNegotiate = false;
			CurlURI = null;
			Cookies = new CookieCollection();
		}

		/// <summary>
		/// Constructs web request and parses resulting cookies.
		/// </summary>
		/// <param name="u">Destination URI</param>
		/// <param name="postdata">Post data if post operation is required or null to do a GET instead.</param>
		/// <param name="successreq">True if required to have HTTP 200 response.</param>
		/// <returns></returns>
		private HttpWebResponse GetResponse(Uri u, string postdata = null, bool successreq = true)
		{
			// Create HTTP request to interface site
			var http = (HttpWebRequest)HttpWebRequest.Create(u);
			http.KeepAlive = false;

			http.ContentType = "application/x-www-form-urlencoded";
			http.Headers["Connection"] = u.Scheme == Uri.UriSchemeHttps ? "Upgrade, Close" : "Close";
			http.Referer = BaseURI.ToString();

			// Make sure the cookies are present first.
			http.CookieContainer = new CookieContainer();
			http.CookieContainer.Add(Cookies);

			http.AllowAutoRedirect = false;

			// Specify XSRF header
			if (Cookies["CtxsCSRFToken"] != null)
				http.Headers["Csrf-Token"] = Cookies["CtxsCSRFToken"].Value;

			// Set postdata or not
			if (postdata == null)
			{
				http.Method = "GET";
			}
			else
			{
				http.Method = "POST";

				var requestdata = Encoding.UTF8.GetBytes(postdata);
				http.ContentLength = requestdata.Length;

				using (var writer = http.GetRequestStream())
					writer.Write(requestdata, 0, requestdata.Length);
			}

			// Send request
			HttpWebResponse resp = null;
			try
			{
				resp = (HttpWebResponse)http.GetResponse();
			}
			catch (WebException wex)
			{
				resp = (HttpWebResponse)wex.Response;

				// Status code has to be OK for authentication request to be accepted, though redirect will be allowed
				if (resp == null || (successreq && resp.StatusCode != HttpStatusCode.OK))
					throw;
			}

			// Parse and accept cookies
			Cookies.Add(resp.Cookies);

			// If redirect, follow
			if (resp.StatusCode == HttpStatusCode.Found || resp.StatusCode == HttpStatusCode.MovedPermanently)
			{
				string newpath = resp.Headers["Location"];
				resp.Close();

				// Post data is only sent again to the same server
				var next = new Uri(u, newpath);
				return GetResponse(next, IsSameServer(u, next) ? postdata : null, successreq);
			}

			// Redirect not needed
			return resp;
		}

		/// <summary>
		/// Checks whether a redirect target stays on the same server, allowing an upgrade to HTTPS.
		/// </summary>
		private static bool IsSameServer(Uri from, Uri to)
		{
			if (!string.Equals(from.Host, to.Host, StringComparison.OrdinalIgnoreCase))
				return false;

			if (to.Scheme == Uri.UriSchemeHttps && from.Scheme != Uri.UriSchemeHttps)
				return true;

			return to.Scheme == from.Scheme && to.Port == from.Port;
		}

		/// <summary>
		/// Retrieves data from an XML source using Get verb.
		/// </summary>
		/// <param name="u">Source URI</param>
		/// <param name="postdata">Post data if post operation is required or null to do a GET instead.</param>
		/// <param name="successreq">True if required to have HTTP 200 response.</param>
		/// <returns></returns>
		private XmlDocument GetData(Uri u, string postdata = null, bool successreq = true)
		{
			var xml = new XmlDocument() { XmlResolver = null };

			// Construct and send web request
			using (var resp = GetResponse(u, postdata, successreq))
				using (var reader = new XmlTextReader(resp.GetResponseStream()) { Namespaces = false })
					xml.Load(reader);

			// Result received from server
			return xml;
		}

		/// <summary>
		/// Taking the HTML response from server extracts information as for where to continue. Unfortunate way of having to extract information from server.
		/// </summary>
		/// <param name="response">HTML response from server</param>
		/// <returns></returns>
		private string GetDataRoot(string response)
		{
			// Look for Curl URI request in given order as expected based on versions of Web Interface seen so far.
			string foundpath = null;
			string founddata = null;
			foreach (Match m in new Regex(@"^<script\s+type=""text/javascript"">(?:<!--)?\s*(CWA\.Application\.dataRoot|property\s*:\s*\{\s*url\s*:\s*)""http(?:s)?://*?(.+?)""", RegexOptions.IgnoreCase).Matches(response))
				if (m.Groups.Count > 2)
				switch (m.Groups[1].Value)
				{
					case "CWA.Application.dataRoot": foundpath = m.Groups[2].Value; break;
					case "property:{url:": founddata = m.Groups[2].Value; break;
				}

			// Address from data root?
			if (foundpath == null)
				throw new SystemException($"Could not extract data root from interface response of type: {response}");

			if (string.Equals(foundpath, "/Citrix/CitrixWeb/DataObjects", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(foundpath, "/Citrix/AuroraWeb/DataObjects", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(foundpath, "/citrix/store/DataObjects", StringComparison.OrdinalIgnoreCase))
			{
				return founddata;
			}

			// Cannot proceed further
			throw new SystemException("Could not determine authentication path based on data root: " + foundpath);
		}

		/// <summary>
		/// Initial authentication stage, where the form expects loginchallenge.
		/// </summary>
		/// <param name="u"></param>
		private void Authenticate(string u)
		{
			// Looks for login challenge URL
			var loginprops = GetDataRoot(u);
			if (loginprops == null || loginprops.Length == 0)
				throw new SystemException("Didn't find login challenge path from Web Interface response.");

			// Get login challenge through specififed URI
			var challenge = new Uri(BaseURI, loginprops);
			var logindata = GetData(challenge, "", true).SelectNodes("form/input");

			// Build login data
			var loginmap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			if (logindata != null)
			{
				foreach (XmlNode node in logindata)
					if (node.Attributes != null && node.Attributes["name"] != null && node.Attributes["value"] != null)
						loginmap.Add(node.Attributes["name"].Value, node.Attributes["value"].Value);
			}

			// Found anything?
			if (loginmap.Count == 0) throw new SystemException("Failed query Web Interface authentication methods.");

			// Determine authentication preferency
			Exception lastex = null;

			if (AuthPreferNegotiate)
			{
				// Prefers Negotiate without credentials, first attempt the login challenge only
				try
				{
					if (loginmap.ContainsKey("Loginchallenge")) DoLoginChallenge(loginmap["Loginchallenge"]);
					return;
				}
				catch (Exception ex) { lastex = ex; }
			}

			// Attempt to execute login for form authentication
			try
			{
				if (loginmap.ContainsKey("Prompt")) DoLoginPrompt(loginmap["Prompt"]);
				return;
			}
			catch (Exception ex) { lastex = ex; }

			// Attempt to execute login for Kerberos Constrained Delegation
			try
			{
				if (loginmap.ContainsKey("Loginchallenge")) DoLoginCredentials(loginmap["Loginchallenge"]);
				return;
			}
			catch (Exception ex) { lastex = ex; }

			// If last caught exception is present then rethrow that one
			if (lastex != null)
				throw lastex;

			// Unable to determine what went wrong
			throw new SystemException("Unable to authenticate with the Web Interface server.");
		}

		private void DoLoginCredentials(string loginurl)
		{
			// Construct URI
			var uri = new Uri(BaseURI, loginurl);
			var noDomain = Credentials.Domain == string.Empty;

			// Credentials without domain cannot be used for the handshake
			if (noDomain)
				throw new SystemException("Properly constructed credentials appears to be required for this version of Web Interface to authenticate login.");

			var authcache = new CredentialCache();
			authcache.Add(uri, "Negotiate", Credentials);

			var http = (HttpWebRequest)HttpWebRequest.Create(uri);
			http.KeepAlive = false;
			http.Method = "GET";
			http.AllowAutoRedirect = false;
			http.Referer = BaseURI.ToString();
			http.Headers["X-Citrix-FormCredentialsFetcher"] = Cookies["CsrfToken"].Value;
			http.Headers["Connection"] = BaseURI.Scheme == Uri.UriSchemeHttps ? "keep-alive" : "close";
			http.Credentials = authcache;
			http.CookieContainer = new CookieContainer();
			http.CookieContainer.Add(Cookies);
			http.ContentLength = 0;

			// Try to get response
			HttpWebResponse resp = null;
			try
			{
				resp = (HttpWebResponse)http.GetResponse();
			}
			catch (WebException wex)
			{
				resp = (HttpWebResponse)wex.Response;
				if (resp == null)
					throw;

				if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
					throw new SystemException("Supplied credentials were rejected by the server.");

				if (resp.StatusCode != HttpStatusCode.OK)
					throw;
			}

			// Retrieved answer, parse
			var xml = new XmlDocument { XmlResolver = null };
			using (resp)
			{
				Cookies.Add(resp.Cookies);

				using (var reader = new XmlTextReader(resp.GetResponseStream()) { Namespaces = false })
					xml.Load(reader);
			}

			// Logon redirect should establish a handler for next operation
			var redirect = xml.SelectSingleNode("ClientLogonRedirect");

			// Redirect must be present to continue
			if (redirect == null)
				throw new SystemException("Web Interface server has not specified further action in its answer to KCD handshake.");

			// Can continue?
			if (redirect.InnerText == null || !string.Equals(redirect.InnerText.Trim(), "OK", StringComparison.OrdinalIgnoreCase))
				throw new SystemException("Supplied credentials were rejected by the server.");
		}

		/// <summary>
		/// Submits the user name and password to the login prompt.
		/// </summary>
		private void DoLoginPrompt(string loginurl)
		{
			// Send login request with the credentials
			var result = GetData(new Uri(BaseURI, loginurl), "username=" + Uri.EscapeDataString((Credentials.Domain != string.Empty ? Credentials.Domain + @"\" : "") + Credentials.UserName) + "&password=" + Uri.EscapeDataString(Credentials.Password), true).SelectSingleNode("ClientLogonRedirect");

			// Answer must be present
			if (result == null)
				throw new SystemException("Web Interface server has not answered the login prompt.");

			// Login accepted?
			if (result.InnerText == null || !string.Equals(result.InnerText.Trim(), "OK", StringComparison.OrdinalIgnoreCase))
				throw new SystemException("Web Interface has rejected the supplied login credentials.");
		}

		/// <summary>
		/// Answers the login challenge without credentials.
		/// </summary>
		private void DoLoginChallenge(string loginurl)
		{
			// Send empty login request
			var result = GetData(new Uri(BaseURI, loginurl), "", true).SelectSingleNode("ClientLogonRedirect");

			// Answer must be present
			if (result == null)
				throw new SystemException("Web Interface server has not answered the login challenge.");

			// Login accepted?
			if (result.InnerText == null || !string.Equals(result.InnerText.Trim(), "OK", StringComparison.OrdinalIgnoreCase))
				throw new SystemException("Web Interface has rejected the login challenge.");
		}

		/// <summary>
		/// Logs in with the credentials when redirected to the login page and verifies that the login was accepted.
		/// </summary>
		private void VerifyLoggedIn(string redirect)
		{
			// Only the login page requires the credentials
			if (!string.Equals(redirect, "/citrix/store/GetResources", StringComparison.OrdinalIgnoreCase))
				return;

			// From now on negotiate is attempted first
			AuthPreferNegotiate = true;

			var postdata = "username=" + Uri.EscapeDataString((Credentials.Domain != string.Empty ? Credentials.Domain + @"\" : "") + Credentials.UserName) + "&password=" + Uri.EscapeDataString(Credentials.Password);

			// Verify login by the resulting location, if the server returns to the login page then login did not work even with HTTP 200.
			using (var loginverify = GetResponse(new Uri(BaseURI, "ListResources?format=Json&page=0&resultsPerPage=1000"), postdata, true))
				if (loginverify == null || 
					loginverify.ResponseUri == null ||
					string.Equals(loginverify.ResponseUri.AbsolutePath, "/citrix/store/GetResources", StringComparison.OrdinalIgnoreCase))
				throw new SystemException("Web Interface has not accepted the login credentials as the expected Get Resources method returned with no content.");
		}

		private HttpWebResponse DoCommitCSRF(string method, string url)
		{
			// New HTTP request
			var http = (HttpWebRequest)HttpWebRequest.Create(new Uri(BaseURI, url));
			http.KeepAlive = false;
			http.Method = method;
			http.Referer = BaseURI.ToString();
			http.Accept = "*/*";
			http.ContentType = "application/octet-stream";
			http.Headers["Connection"] = BaseURI.Scheme == Uri.UriSchemeHttps ? "Upgrade, Close" : "Close";
			http.AllowAutoRedirect = false;

			// Set cookies
			http.CookieContainer = new CookieContainer();
			http.CookieContainer.Add(Cookies);

			if (method == "PUT")
			{
				// Special method with no content
				http.ContentLength = 0;
			}

			// Send request
			HttpWebResponse resp = null;
			try
			{
				resp = (HttpWebResponse)http.GetResponse();
			}
			catch (WebException wex)
			{
				resp = (HttpWebResponse)wex.Response;

				// Status code has to be OK for authentication request to be accepted, though redirect will be allowed
				if (resp == null)
					throw;
			}

			// Accept cookies
			Cookies.Add(resp.Cookies);

			// Return response object
			return resp;
		}

		/// <summary>
		/// Challenge the responding web interface with expectation that a proper curl exchange address will be established.
		/// </summary>
		private void ClearXSRFCookies(bool challenge = false)
		{
			// Send GET request
			using (var resp = DoCommitCSRF("GET", "PreAuth/getContext.aspx"))
			{
				// If found redirect then follow it
				if (resp.StatusCode == HttpStatusCode.Found)
				{
					// Get value from header
					var redirect = resp.Headers["Location"];
					
					// Release current exchange
					resp.Close();

					// Handle start page
					if (redirect?.StartsWith("/PreAuth/start.aspx") == true)
						using (DoCommitCSRF("GET", redirect)) ;

					// Log in if redirected to the login page
					VerifyLoggedIn(redirect);

					// Double challenge not possible
					if (challenge) throw new SystemException($"Negotiation did not attain a logged in status due to Web Interface redirect to unexpected location \"{redirect}\".");

					// Retry challenge (after login Web Interface may return OK status like it should have before trying login first otherwise)
					ClearXSRFCookies(true);
					return;
				}

				// Expected valid response from server?
				if (resp.StatusCode != HttpStatusCode.OK)
					throw new SystemException($"Unexpected response \"{resp.StatusCode}\" from server to XSRF header request.");

				// Retrieve data to check this out
				var xml = new XmlDocument { XmlResolver = null };
				using (var reader = new XmlTextReader(resp.GetResponseStream()) { Namespaces = false })
					xml.Load(reader);

				// Check for error
				var context = xml.SelectSingleNode("PreAuthContext");
				if (context == null)
					throw new SystemException($"Server response did not match expected format for the requested method.");

				// Address of the list method is required
				if (context.Attributes == null || context.Attributes["AuthenticationType"] == null)
					throw new SystemException("Server response did not specify the address of the list method.");

				CurlURI = new Uri(BaseURI, context.Attributes["AuthenticationType"].Value);
			}
		}

		/// <summary>
		/// Icon for given resource.
		/// </summary>
		/// <param name="resource"></param>
		/// <returns></returns>
		public Stream Icon(Resource resource)
		{
			return Icon(resource.IconURL);
		}

		/// <summary>
		/// Icon for the given string.
		/// </summary>
		/// <param name="iconUri"></param>
		/// <returns></returns>
		public Stream Icon(string iconUri)
		{
			if (iconUri == "" || iconUri == null) return null;

			// Prepare get request
			var http = (HttpWebRequest)HttpWebRequest.Create(new Uri(BaseURI, iconUri));
			http.KeepAlive = false;
			http.Method = "GET";
			http.Referer = BaseURI.ToString();
			http.AllowAutoRedirect = false;
			http.Headers["X-Citrix-IsUsingHTTPS"] = Cookies["NSC_xc_jendgg_tupmf_MC"].Value;
			http.Headers["Connection"] = BaseURI.Scheme == Uri.UriSchemeHttps ? "Upgrade, Close" : "Close";
			http.CookieContainer = new CookieContainer();
			http.CookieContainer.Add(Cookies);

			// Send and read response from web server
			HttpWebResponse resp = null;
			try
			{
				resp = (HttpWebResponse)http.GetResponse();
			}
			catch (WebException wex)
			{
				resp = (HttpWebResponse)wex.Response;
				if (resp == null || resp.StatusCode != HttpStatusCode.OK)
					return null;
			}

			// Return response stream directly
			return resp.GetResponseStream();
		}

		/// <summary>
		/// Creates a list of the resources available in the resource listing.
		/// </summary>
		/// <returns></returns>
		public ICollection<Resource> ListResources(ResourceDetails details = ResourceDetails.Default)
		{
			return DoListResources(details, 0);
		}

		/// <summary>
		/// Actual function for processing list of resources.
		/// </summary>
		ICollection<Resource> DoListResources(ResourceDetails details, int i)
		{
			// Do we need authentication sequence?
			if (CurlURI == null)
				ClearXSRFCookies();

			// Too many attempts?
			if (i >= 4)
				throw new SystemException("Could not retrieve the list of resources after repeated attempts.");

			// Do we have Curl URI now?
			if (CurlURI == null)
				throw new SystemException("Internal error: Could not retrieve list method URI.");

			// Construct HTTP request
			var http = (HttpWebRequest)HttpWebRequest.Create(CurlURI);
			http.KeepAlive = false;
			http.Method = "POST";
			http.Referer = BaseURI.ToString();
			http.ContentType = "application/json; charset=utf-8";

			// Request is AJAX origin by default
			if (Cookies["CtxsCSRFToken"] != null)
				http.Headers["Csrf-Token"] = Cookies["CtxsCSRFToken"].Value;

			// Protocol specific
			http.Headers["Connection"] = BaseURI.Scheme == Uri.UriSchemeHttps ? "Upgrade, Close" : "Close";

			// Insert cookies
			http.CookieContainer = new CookieContainer();
			http.CookieContainer.Add(Cookies);

			// Send request
			var poststream = Encoding.UTF8.GetBytes("{\"getRequest\":\"" + details.ToString() + "\"}");
			http.ContentLength = poststream.Length;

			using (var writer = http.GetRequestStream())
				writer.Write(poststream, 0, poststream.Length);

			// Send request
			HttpWebResponse respstream = null;
			ICollection<Resource> result;
			try
			{
				respstream = (HttpWebResponse)http.GetResponse();
			}
			catch (WebException wex)
			{
				respstream = wex.Response as HttpWebResponse;
				if (respstream == null)
					throw;

				// Check for forbidden
				if (respstream.StatusCode == HttpStatusCode.Forbidden || respstream.StatusCode == HttpStatusCode.Unauthorized)
				{
					// Needs new path
					ClearOperation();

					if (i >= 3)
						throw;

					return DoListResources(details, i + 1);
				}

				if (respstream.StatusCode != HttpStatusCode.OK)
					throw;
			}

			// Not logged in yet, get handoff location for possible authentication
			var redirect = respstream.Headers["X-CitrixHandoff-Location"];
			if (redirect != null)
			{
				respstream.Close();

				// Authenticate through the handoff location and retry
				Authenticate(redirect);
				return DoListResources(details, i + 1);
			}

			if (string.Equals(respstream.ResponseUri.AbsolutePath, "/citrix/store/GetResources", StringComparison.OrdinalIgnoreCase))
			{
				respstream.Close();

				// Not logged in
				CurlURI = null;
				return DoListResources(details, i + 1);
			}

			// Convert input stream into generic response object
			using (respstream)
			{
				result = JsonSerializer.FromStream<ListResourcesResponse>(respstream.GetResponseStream()).resources;
			}

			// Result acceptable
			return result;
		}

		/// <summary>
		/// Response from list resources method request.
		/// </summary>
		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		internal class ListResourcesResponse
		{
			[JsonProperty]
			internal List<Resource> resources;
		}
	}
}
