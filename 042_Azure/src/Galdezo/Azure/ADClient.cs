/*
 * Sends authenticated HTTP requests to the Graph resource and turns their responses into a stream,
 * an object parsed from JSON, or nothing. Users and Groups each receive this client when it is
 * built. One access token per client is fetched lazily with a client-credentials grant and shared
 * by all requests. Reads and replacements of the token are guarded by a lock on the instance. When
 * an error body carries one of three authorization-related codes, the token is refreshed or
 * fetched again and the request is retried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Galdezo.Json;
using Galdezo.OAuth2;

namespace Galdezo.Azure
{
    public class ADClient
    {

        private const string version = "v1.0";
        private const string resource = "https://graph.microsoft.com/";

        private readonly OAuth2Client authorization;
        /// <summary>
        /// Stays null until Token is first read; SendRequest replaces it when it renews the token.
        /// </summary>
        private OAuth2Token token = null;

        public bool SecurityEnabledOnly
        {
            get { return _securityEnabled; }
            set { _securityEnabled = value; }
        }
        private bool _securityEnabled = true;

        internal string Resource => resource+version;

        internal OAuth2Token Token
        {

            get
            {
                // Both the null check and the fetch happen inside the lock, so concurrent first
                // readers do not each request a token.
                lock (this)
                {
                    // The cast to object makes this a reference comparison that bypasses any
                    // overloaded == on OAuth2Token.
                    if ((object)token == null)
                    {
                        token = authorization.GetToken(new Dictionary<string, string>() { { "grant_type", "client_credentials" } });
                    }
                }

                return token;
            }

        }
                       
        public Users Users { get; private set; }
        public Groups Groups { get; private set; }
        
        public ADClient(OAuth2Client authorization)
        {
            this.authorization = authorization;
            this.Users = new Users(this);
            this.Groups = new Groups(this);
        }

        /// <summary>
        /// Only the error member is mapped; it is used to read the body of failed responses.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        internal class ODataResult
        {

            [JsonProperty(Name = "error")]
            internal ODataError error;

        }

        [JsonObject(MemberSerialization.OptIn)]
        internal class ODataError
        {

            [JsonProperty]
            internal string code;
            [JsonProperty]
            internal string message;

        }

        [JsonObject(MemberSerialization.OptIn)]
        internal class ODataErrorMessage
        {

            [JsonProperty]
            internal string lang;
            [JsonProperty]
            internal string value;

        }

        /// <summary>
        /// The kind of result follows expectedResultType: typeof(Stream) gives a buffered
        /// MemoryStream, null gives null without reading the body, and any other type is
        /// deserialized from JSON. retryCounter counts the retries made after token renewal.
        /// </summary>
        internal object SendRequest(string uri, Type expectedResultType, object body = null, string method = null, int retryCounter = 0)
        {

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(uri));

            // An explicit method wins; otherwise a body implies POST and no body implies GET.
            request.Method = method ?? ((body != null) ? "POST" : "GET");

            request.Headers.Add("Authorization", StringDecoder.Decode("", 59709) + Token.AccessToken);

            if (expectedResultType == typeof(Stream)) request.KeepAlive = false;

            if (body != null) request.ContentType = "application/json";

            request.AutomaticDecompression = DecompressionMethods.GZip;

            if (body != null)
            {
                // The body must be written before GetResponse is called, because the request is
                // sent at that point.
                using (Stream requestStream = request.GetRequestStream())
                {
                    JsonSerializer.ToStream(body, requestStream);
                }
            }

            try
            {

                using (WebResponse response = request.GetResponse())
                {
                    using (Stream responseStream = response.GetResponseStream())
                    {

                        if (expectedResultType == typeof(Stream))
                        {

                            // The response is copied into memory so the caller can still read it
                            // after the using blocks dispose the network stream; Position is reset
                            // so reading starts at byte zero.
                            MemoryStream result = new MemoryStream();

                            responseStream.CopyTo(result);
                            result.Position = 0;

                            return result;

                        }
                        else if (expectedResultType == null)
                        {
                            return null;
                        }

                        return JsonSerializer.FromStream(expectedResultType, responseStream);

                    }
                }

            }
            catch (WebException ex)
            {

                ODataResult result = null;

                var webResponse = ex.Response;

                // Without a response, such as when the connection fails, the original WebException
                // is rethrown unchanged.
                if (webResponse == null) throw;

                using (Stream stream = webResponse.GetResponseStream())
                {
                    result = JsonSerializer.FromStream<ODataResult>(stream);
                }

                // An error body that does not parse into an OData error also rethrows the original
                // exception.
                if (result == null || result.error == null) throw;

                if (
                    "Authorization_RequestDenied".Equals(result.error.code, StringComparison.OrdinalIgnoreCase) ||
                    "InvalidAuthenticationToken".Equals(result.error.code, StringComparison.OrdinalIgnoreCase) ||
                    "Authentication_ExpiredToken".Equals(result.error.code, StringComparison.OrdinalIgnoreCase)
                )
                {
                    OAuth2Token renewedToken = null;
                    lock (this)
                    {
                        // A failed refresh is ignored so that the code falls back to requesting a
                        // new client-credentials token.
                        try
                        {
                            renewedToken = authorization.Refresh(token);
                        }
                        catch
                        {
                        }

                        if ((object)renewedToken != null)
                        {
                            token = renewedToken;
                        }
                        else
                        {
                            renewedToken = authorization.GetToken(new Dictionary<string, string>() { { "grant_type", "client_credentials" } });

                            if ((object)renewedToken != null)
                            {
                                token = renewedToken;
                            }
                        }

                    }

                    // If neither way produced a token, the caller receives null instead of an
                    // exception.
                    if ((object)renewedToken == null) return null;
                    // Calls run with counters 0, 1, 2 and 3, so at most three retries follow the
                    // first attempt; the fourth failure rethrows the WebException.
                    if (retryCounter >= 3) throw; // give up.

                    return SendRequest(uri, expectedResultType, body, method, retryCounter + 1);

                }

                // Any other OData error code is raised as an ODataException carrying the response
                // URI, the code and the message.
                throw new ODataException(webResponse.ResponseUri, result.error.code, result.error.message);

            }
        }

    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Removed
    {

        [JsonProperty(Name = "reason")]
        public string Reason
        {
            get; set;
        }

    }

}
