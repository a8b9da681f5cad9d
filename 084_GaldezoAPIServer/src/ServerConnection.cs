using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using Galdezo.Json;
using Galdezo.Inventory;
using Galdezo.API.Common;
using Galdezo.Logger;

namespace Galdezo.API.Server
{
	internal class ServerConnection
	{
		// gets the end point of this session
		internal Uri URI { get; private set; }

		// when true the server is available
		// when false the server is not reachable
		internal bool Available { get; private set; }

		// last contact with the server
		internal DateTime? LastContact { get; private set; }

		// last retrieval attempt
		internal DateTime LastRetrieve { get; private set; }

		/// <summary>
		/// Creates a new Server API Session with a given end point
		/// </summary>
		internal ServerConnection(Uri URI)
		{
			this.URI = URI;

			// Flag to indicate if the server is reachable or not. Initially set to 'true',
			// and till a request actually fails, we expect it to be reachable.
			this.Available = true;

			// Stores the time at which the last contact was made
			this.LastContact = null;

			// Records the last retrieval attempt of any request.
			this.LastRetrieve = DateTime.UtcNow;
		}

		/// <summary>
		/// Creates a new HTTP web requests and builds the response with an object in content.
		/// </summary>

		internal RequestResult Request(ZoneInfo client, Galdezo.API.Common.ApiContext context, string request, out Stream content, out string packetID, out long ContentLength, bool disregard = false)
		{
			content = null;
			packetID = null;

			ContentLength = 0;

			// when the server was unavailable and no time has passed since the last attempt
			// the request is blocked unless disregard is set
			if (!Available)
			{
				// no contact possible
				if((DateTime.UtcNow - LastRetrieve).TotalHours == 0 && !disregard) 
				{
					return RequestResult.Blocked;
				}
			}

			// retry stars here
			LastRetrieve = DateTime.UtcNow;

			// build the web request
			HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(new Uri(URI, request));

			httpRequest.Host = new Uri(context.ZoneURI).DnsSafeHost;
			httpRequest.Method = Galdezo.API.Common.CallType.GET.ToString();

			httpRequest.Accept = Galdezo.API.Common.ApiConstants.APPLICATIONJSON;
			httpRequest.KeepAlive = false;
			httpRequest.AllowAutoRedirect = false;

			if (!Session.ServerValidation)
			{
				httpRequest.ServerCertificateValidationCallback += (object a, X509Certificate b, X509Chain c, SslPolicyErrors d) => { return true; };

				// if we are logging in there is no cookie yet so allow redirect
				httpRequest.AllowAutoRedirect = true;
			}

			httpRequest.CookieContainer = new CookieContainer();
			httpRequest.CookieContainer.Add(client.Cookies);

			// send the web request
			try
			{
				HttpWebResponse httpResponse = (HttpWebResponse)httpRequest.GetResponse();

				if (httpResponse.StatusCode != HttpStatusCode.OK)
				{
					return RequestResult.Failed;
				}

				// exraxt the packet ID when done
				string contentDisposition = httpResponse.Headers.Get("Content-Disposition");

				if (contentDisposition != null)
				{
					packetID = Regex.Match(contentDisposition, "filename=\"({.*})\"").Result("$1");
				}

				ContentLength = httpResponse.ContentLength;

				Available = true;

				content = httpResponse.GetResponseStream();
			}
			catch (WebException)
			{
				return RequestResult.Failed;
			}
			catch (Exception)
			{
				Available = false;
				return RequestResult.Unavailable;
			}

			LastContact = DateTime.UtcNow;

			return RequestResult.OK;
		}

		/// <summary>
		/// Creates a new HTTP web requests and builds the response with an object in content.
		/// </summary>
		internal RequestResult Request(ZoneInfo client, Galdezo.API.Common.ApiContext context, string request, Stream input, out Stream output, bool disregard = false, string boundaryContentType = null, int? timeout = null)
		{
			output = null;

			// when the server was unavailable and no time has passed since the last attempt
			// the request is blocked unless disregard is set
			if (!Available)
			{
				// no contact possible
				if ((DateTime.UtcNow - LastRetrieve).TotalHours == 0 && !disregard)
				{
					return RequestResult.Blocked;
				}
			}

			// retry stars here
			LastRetrieve = DateTime.UtcNow;

			// build the web request
			HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(new Uri(URI, request));

			httpRequest.AutomaticDecompression = DecompressionMethods.GZip;
			httpRequest.Host = new Uri(context.ZoneURI).DnsSafeHost;
			httpRequest.KeepAlive = false;
			httpRequest.Method = Galdezo.API.Common.CallType.POST.ToString();
			httpRequest.AllowAutoRedirect = false;

			if (!Session.ServerValidation)
			{
				httpRequest.ServerCertificateValidationCallback += (object a, X509Certificate b, X509Chain c, SslPolicyErrors d) => { return true; };

				// if we are logging in there is no cookie yet so allow redirect
				httpRequest.AllowAutoRedirect = true;
			}

			if (timeout != null)
			{
				// Setting the timeout as per the caller's specified value
				httpRequest.Timeout = timeout.Value;
				httpRequest.ReadWriteTimeout = timeout.Value;
				httpRequest.AllowWriteStreamBuffering = false;	// Since we are checking continuously, we do not wish to write the stream to the buffer
			}

			// Authenticate the request with the full user credentials only if the request happens to be a login request.
			bool isLoginRequest = string.Equals(request, "<login request path>", StringComparison.OrdinalIgnoreCase);
			if (isLoginRequest)
			{
				httpRequest.Credentials = CredentialCache.DefaultCredentials;
				httpRequest.UseDefaultCredentials = true;
			}  

			httpRequest.CookieContainer = new CookieContainer();
			httpRequest.CookieContainer.Add(client.Cookies);

			// send the web request
			try
			{
				// if we have no specific Content Type that has to be used for our multipart/form-data request,
				// we send the input as JSON
				if (boundaryContentType == null)
				{
					httpRequest.Accept = Galdezo.API.Common.ApiConstants.APPLICATIONJSON;
					httpRequest.ContentType = ApiConstants.APPLICATIONJSON;

					// If input is NULL, it represents an empty request.
					if (input != null)
					{
						httpRequest.ContentLength = input.Length;

						Stream writeContent = httpRequest.GetRequestStream();

						input.Position = 0;
						input.CopyTo(writeContent);
						writeContent.Close();
					}
					else
					{
						httpRequest.ContentLength = 0;
					}
				}
				else
				{
					string boundary = "--" + Galdezo.API.Common.ApiConstants.BOUNDARYPREFEX + DateTime.Now.Ticks.ToString("x");

					httpRequest.ContentType = "multipart/" + boundary;

					// the package encoding
					byte[] headerEncoding = System.Text.Encoding.ASCII.GetBytes(
						string.Format("Content-Disposition: {0}; boundary=\"{1}\"; type=\"{2}\"\r\n\r\n", boundary, boundaryContentType, Galdezo.API.Common.ApiConstants.APPLICATIONOCTETSTREAM));

					// end of package
					byte[] footerEncoding = System.Text.Encoding.ASCII.GetBytes(
						ApiConstants.CRLFPREFEX + boundary + ApiConstants.CRLF);

					// calculate the total content length over all streams
					httpRequest.ContentLength = input.Length + headerEncoding.Length + footerEncoding.Length;

					// write the data
					Stream writeContent = httpRequest.GetRequestStream();

					// send the header and file
					writeContent.Write(headerEncoding, 0, headerEncoding.Length);
					input.Position = 0;
					input.CopyTo(writeContent);
					writeContent.Write(footerEncoding, 0, footerEncoding.Length);

					// close the stream
					writeContent.Close();
				}

				// read the http response
				HttpWebResponse httpResponse = (HttpWebResponse)httpRequest.GetResponse();

				Available = true;

				client.Cookies = httpResponse.Cookies;

				output = httpResponse.GetResponseStream();
			}
			catch (WebException E)
			{
				HttpWebResponse failedResponse = (HttpWebResponse)E.Response;
				if (failedResponse == null)
				{
					return RequestResult.Unavailable;
				}
				try
				{
					if (isLoginRequest)
					{
						if (failedResponse.StatusCode == HttpStatusCode.Unauthorized || failedResponse.StatusCode == HttpStatusCode.Forbidden)
						{
							//we (intentionally) throw an exception that always has code ChallengeRequired
							throw new FaultException(FaultCode.ChallengeRequired);
						}
					}
					LogManager.Write(LogLevel.Error, "Web request failed for {0}: {1}", failedResponse.ResponseUri, E.ToString());
				}
				finally
				{
					failedResponse.Close();

				}

				return RequestResult.Failed;
			}
			catch (Exception Exception)
			{
				LogManager.Write(LogLevel.Critical, "Server unavailable: {0}", Exception);
				Available = false;
				return RequestResult.Unavailable;
			}

			LastContact = DateTime.UtcNow;

			return RequestResult.OK;
		}
	}
}
