/*
 * Sends GET and POST requests relative to a base URI over HttpWebRequest and tracks whether that
 * endpoint is reachable. Download returns a DownloadResponse that wraps the response stream, while
 * Send posts either a JSON body or a multipart file and hands back the raw response stream through
 * an out parameter. Both copy the connection's cookies into each request and share the IsAvailable
 * and LastRequest state, which can cut a call short as Blocked. Both also read Session settings
 * for load balancing, redirects and certificate checks. Only Send writes response cookies back to
 * the connection.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using Galdezo.Logger;
using Galdezo.Json;
using Galdezo.API.Server.V2;
using System.Text.RegularExpressions;
using System.Net.Security;

internal class HttpTransport
{
    internal Uri BaseUri { get; private set; }
    /// <summary>
    /// Set false only when a request fails with an error other than a WebException. It is set true
    /// again by an OK download or by any response received in Send.
    /// </summary>
    internal bool IsAvailable { get; private set; }
    internal DateTime? LastSuccess { get; private set; }
    /// <summary>
    /// Updated before each request is built, so the blocking check compares against the start of
    /// the previous attempt.
    /// </summary>
    internal DateTime LastRequest { get; private set; }

    internal HttpTransport(Uri url)
    {
        BaseUri = url;
        IsAvailable = true;
        LastSuccess = null;
        LastRequest = DateTime.UtcNow;
    }

    internal DownloadResponse Download(ServerZone connection, ApiContext context, string path, bool ignoreBlock, DateTime? lastModified, bool takeOverSecure)
    {
        // Blocked is returned only when all three hold: the transport is marked unavailable,
        // TotalHours since LastRequest equals zero, and ignoreBlock is false. Otherwise the
        // request goes ahead.
        if (!IsAvailable && (DateTime.UtcNow - LastRequest).TotalHours == 0 && !ignoreBlock)
            return new DownloadResponse(RequestResult.Blocked);

        LastRequest = DateTime.UtcNow;
        // Take-over is used only when the caller asks for it and either server validation is off
        // or the base URI is https; it also turns on automatic redirects below. The parameter is
        // joined with '&', so path must already carry a query string, as the "Content?id=" paths
        // do.
        bool takeOver = takeOverSecure && (Session.ServerValidation == false || BaseUri.Scheme == "https");
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(BaseUri, takeOver ? path + "&takeOver=hmm" : path));

        // With DNS load balancing the request still goes to BaseUri but carries the zone's host
        // name in the Host header.
        if (Session.LoadBalancing == LoadBalanceMode.DNS)
            request.Host = new Uri(context.ZoneURI).DnsSafeHost;

        request.Method = "GET";
        request.Accept = "*/*";
        // Connections are kept alive only when there is no load balancing.
        request.KeepAlive = Session.LoadBalancing == LoadBalanceMode.None;
        request.AutomaticDecompression = DecompressionMethods.GZip;
        request.AllowAutoRedirect = takeOver;
        request.ServerCertificateValidationCallback += ValidateServerCertificate;

        if (lastModified != null)
            request.IfModifiedSince = lastModified.Value;

        // A new container for each request, filled from the connection's shared cookies; cookies
        // returned by a download are not written back.
        request.CookieContainer = new CookieContainer();
        request.CookieContainer.Add(connection.Cookies);

        try
        {
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            // 204 and 304 count as success with Stream.Null, so callers get a readable empty
            // stream rather than null. With 304 the caller's copy dated lastModified is still
            // current.
            if (response.StatusCode == HttpStatusCode.NoContent || response.StatusCode == HttpStatusCode.NotModified)
                return new DownloadResponse(RequestResult.OK) { Length = response.ContentLength, LastModified = response.LastModified, OutputStream = Stream.Null };

            // Any other non-200 status becomes Failed and leaves IsAvailable and LastSuccess
            // untouched.
            if (response.StatusCode != HttpStatusCode.OK)
                return new DownloadResponse(RequestResult.Failed);

            string headerContentDisposition = response.Headers.Get("Content-Disposition");
            // Takes everything after "filename=" as the name, quotes included. "attachment;
            // filename=a.zip" gives "a.zip", while an inline disposition or a missing header gives
            // a null Filename.
            Match matchFilename = string.IsNullOrEmpty(headerContentDisposition) ? null : Regex.Match(headerContentDisposition, @"attachment;\s+filename=(.*)");

            DownloadResponse status = new DownloadResponse(RequestResult.OK)
            {
                Filename = matchFilename?.Success == true ? matchFilename.Result("$1") : null,
                Length = response.ContentLength,
                LastModified = response.LastModified,
                OutputStream = response.GetResponseStream()
            };

            IsAvailable = true;
            LastSuccess = DateTime.UtcNow;

            return status;
        }
        catch (WebException ex)
        {
            HttpWebResponse errorResponse = ex.Response as HttpWebResponse;

            // HttpWebRequest reports 304 by throwing, so the not-modified case is repeated here
            // with the same empty OK result.
            if (errorResponse != null && errorResponse.StatusCode == HttpStatusCode.NotModified)
                return new DownloadResponse(RequestResult.OK) { Length = errorResponse.ContentLength, LastModified = errorResponse.LastModified, OutputStream = Stream.Null };

            LogManager.Write(LogLevel.Verbose, "API Query Failed: {0} | Error: {1}", request.RequestUri, ex.ToString());

            // 401 maps to Unauthorized. Every other WebException becomes Failed without marking
            // the transport unavailable.
            if (errorResponse != null && errorResponse.StatusCode == HttpStatusCode.Unauthorized)
                return new DownloadResponse(RequestResult.Unauthorized);

            return new DownloadResponse(RequestResult.Failed);
        }
        catch (Exception ex)
        {
            LogManager.Write(LogLevel.Verbose, "API Query Failed: {0} | Error: {1}", request.RequestUri, ex.ToString());

            // Only non-web errors mark the transport unavailable, which arms the Blocked check for
            // later calls.
            IsAvailable = false;
            return new DownloadResponse(RequestResult.Unavailable);
        }
    }

    /// <summary>
    /// Returns OK only when a response arrived; output is then the response stream. On every other
    /// result, output stays null.
    /// </summary>
    internal RequestResult Send(ServerZone connection, ApiContext context, string path, Stream input, out Stream output, bool ignoreBlock = false, string filename = null, int? timeout = null, bool throwException = false)
    {
        output = null;

        if (!IsAvailable)
        {
            // Same blocking rule as Download.
            if ((DateTime.UtcNow - LastRequest).TotalHours == 0 && !ignoreBlock)
                return RequestResult.Blocked;
        }

        LastRequest = DateTime.UtcNow;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(BaseUri, path));

        if (Session.LoadBalancing == LoadBalanceMode.DNS)
            request.Host = new Uri(context.ZoneURI).DnsSafeHost;

        request.Method = "POST";
        request.AutomaticDecompression = DecompressionMethods.GZip;
        request.KeepAlive = Session.LoadBalancing == LoadBalanceMode.None;
        // Redirects are followed only when server validation is off.
        request.AllowAutoRedirect = !Session.ServerValidation;
        request.ServerCertificateValidationCallback += ValidateServerCertificate;

        // The timeout is in milliseconds and always sets the overall Timeout, but the read/write
        // timeout follows only up to 300000. So 28800000 leaves ReadWriteTimeout at its default,
        // while 60000 sets both. Write buffering is also turned off, which is why both body
        // branches set ContentLength before writing.
        if (timeout != null)
        {
            request.Timeout = timeout.Value;

            if (timeout <= 300000)
                request.ReadWriteTimeout = timeout.Value;

            request.AllowWriteStreamBuffering = false;
        }

        // The login path, matched without regard to case, sends the default credentials of the
        // current security context. A 401 or 403 on it is turned into an InvalidCredentials fault.
        bool storeLogin = string.Equals(path, "Auth/Login", StringComparison.OrdinalIgnoreCase);

        if (storeLogin)
        {
            request.Credentials = CredentialCache.DefaultCredentials;
            request.UseDefaultCredentials = true;
        }

        request.CookieContainer = new CookieContainer();
        request.CookieContainer.Add(connection.Cookies);

        try
        {
            HttpWebResponse response;

            if (filename == null)
            {
                request.Accept = "application/json-rpc, application/jsonrequest, application/json";
                request.ContentType = "application/json-rpc";

                if (input != null)
                {
                    // Rewinds before measuring and copying, so input must be seekable; a stream
                    // just written by the caller is sent from its start.
                    input.Position = 0;
                    request.ContentLength = input.Length;

                    using (Stream stream = request.GetRequestStream())
                        input.CopyTo(stream);
                }
                else
                    request.ContentLength = 0;
            }
            else
            {
                // The tick count in hex makes the boundary vary with the time; 255 ticks, for
                // example, would give "FF".
                string boundary = "----MajorUpdateBoundary" + DateTime.UtcNow.Ticks.ToString("X");
                request.ContentType = "multipart/form-data; boundary=" + boundary;

                // The first part carries the value passed as filename as its JSON body, and the
                // file part always declares the name "content".
                string header = string.Format(
                    "--{0}\r\nContent-Type: application/json-rpc\r\n\r\n{1}\r\n--{0}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{2}\"\r\nContent-Type: application/octet-stream\r\n\r\n",
                    boundary,
                    filename,
                    "content"
                );

                byte[] headerData = Encoding.ASCII.GetBytes(header);
                byte[] footerData = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");

                input.Position = 0;
                // The length covers framing plus payload: a 1000-byte file with a 200-byte header
                // and a 50-byte footer gives 1250.
                request.ContentLength = input.Length + headerData.Length + footerData.Length;

                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(headerData, 0, headerData.Length);
                    input.CopyTo(stream);
                    stream.Write(footerData, 0, footerData.Length);
                }
            }

            response = (HttpWebResponse)request.GetResponse();
            IsAvailable = true;

            // The response's cookies replace the connection's cookies for later requests.
            connection.Cookies = response.Cookies;
            output = response.GetResponseStream();
        }
        catch (WebException ex)
        {
            // No response means the server was never reached. The error is logged and returned as
            // Unavailable (or rethrown), but IsAvailable is left as it was.
            HttpWebResponse response = (HttpWebResponse)ex.Response;

            if (response == null)
            {
                LogManager.Write(LogLevel.Verbose, "API Connection Failed: {0} | Error: {1}", request.RequestUri, ex.ToString());

                if (throwException == true)
                    throw;

                return RequestResult.Unavailable;
            }

            try
            {
                // Thrown whatever throwException says, and before the log line; the finally block
                // still closes the response.
                if (storeLogin == true && (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden))
                    throw new FaultException(FaultCode.InvalidCredentials);

                LogManager.Write(LogLevel.Verbose, "API Connection Failed: {0} | Error: {1}", response.ResponseUri, ex.ToString());
            }
            finally
            {
                response.Close();
            }

            // The bare throw rethrows the original WebException with its stack trace.
            if (throwException == true)
                throw;

            return RequestResult.Failed;
        }
        catch (Exception ex)
        {
            LogManager.Write(LogLevel.Verbose, "API Connection Failed: {0} | Error: {1}", request.RequestUri, ex.ToString());

            IsAvailable = false;

            if (throwException == true)
                throw;

            return RequestResult.Unavailable;
        }

        // Reached only when the try block completed, so LastSuccess marks the last received
        // response.
        LastSuccess = DateTime.UtcNow;
        return RequestResult.OK;
    }

    /// <summary>
    /// Logs at Error when server validation is on and at Warning otherwise. With validation on,
    /// only a certificate with no policy errors passes; with it off, every certificate is accepted.
    /// </summary>
    bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
        LogLevel errorLevel = Session.ServerValidation ? LogLevel.Error : LogLevel.Warning;

        // Each case matches a single flag, so a combination such as chain and name errors together
        // falls to default, which logs the combined value.
        switch (sslPolicyErrors)
        {
            case SslPolicyErrors.RemoteCertificateChainErrors:
                LogManager.Write(errorLevel, "API Request Failed: Invalid Server Certificate - Possible chained certificate problem");
                break;
            case SslPolicyErrors.RemoteCertificateNameMismatch:
                LogManager.Write(errorLevel, "API Request Failed: Invalid Server Certificate - Possible the server is addressed using a differnet domain than the certificate is issued to");
                break;
            case SslPolicyErrors.RemoteCertificateNotAvailable:
                LogManager.Write(errorLevel, "API Request Failed: Invalid Server Certificate - Possible the certificate is having an issue, maybe it is self-signed or the private certificate wasent found");
                break;
            case SslPolicyErrors.None:
                break;
            default:
                LogManager.Write(errorLevel, "API Request Failed: Invalid Server Certificate - Reported: {0}", sslPolicyErrors);
                break;
        }

        return (Session.ServerValidation == true) ? sslPolicyErrors == SslPolicyErrors.None : true;
    }
}
