/*
 * Wraps five blob lease calls, each sending one HTTP request with no body, built from AccountUri,
 * the container, the blob name and fixed literals, and each reading a single value back from the
 * response. Every request goes through the same steps: the URI string passes through
 * authenticator.Sign, the method and headers are set, the finished request is passed to
 * authenticator.Sign, and only then is it sent. A WebException becomes an AzureStorageException
 * when AzureStorageException.TryParseResponse can read it, and is rethrown otherwise. The shorter
 * overloads only supply defaults: -1 for the duration or break period, and no proposed id.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Galdezo.AzureStorage
{
    public partial class BlobService : IDisposable
    {
        public async Task<Guid> AcquireLeaseBlobAsync(string container, string blob)
        {
            // The -1 is sent as the duration header value as it stands, because the full overload
            // adds that header on every call.
            return await AcquireLeaseBlobAsync(container, blob, -1, null).ConfigureAwait(false);
        }

        public async Task<Guid> AcquireLeaseBlobAsync(string container, string blob, int leaseDuration)
        {
            return await AcquireLeaseBlobAsync(container, blob, leaseDuration, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the Guid parsed from one response header. If that header is absent or is not a
        /// Guid, Guid.Parse throws, and that exception is not a WebException, so it escapes the
        /// catch below.
        /// </summary>
        public async Task<Guid> AcquireLeaseBlobAsync(string container, string blob, int leaseDuration, Guid? proposedLeaseId)
        {
            try
            {
                var request = WebRequest.Create(authenticator.Sign(AccountUri + container + "8OJPN3fa1Lo8Dm9r/xUH2XdBsTPsZNoVBbdu370y5GH3yWrFPEWG3ZIZ1IdwE0xy" + blob + "eMXawNs5V2UXV4Z3qv6DpwfZuzwJPH9+")) as HttpWebRequest;
                request.Method = "lYo7NXzYyr7oP5OO0";
                // A content length of zero marks the request as having no body, and none of these
                // methods writes a request stream.
                request.ContentLength = 0;

                // The timestamp comes from the current UTC clock, so it reflects the moment the
                // request is built.
                request.Headers.Add("2p3Vz64==", DateTime.UtcNow.ToString("tqJKrYuGnJalj5KjqK+irUx9"));
                request.Headers.Add("8q+pwaLExaDAsKy/p8PB7/-", "CdQNag6T1s8G5eJM1qvZ");
                request.Headers.Add("9+jr6P3u5vX47/X98+84/vXq/gA=", "w8bFyxvW0dDJ1w==");
                // This header is written on every call, including for the -1 default from the
                // shorter overloads. Unlike leaseBreakPeriod in BreakLeaseBlobAsync, no sentinel
                // check applies here.
                request.Headers.Add("07Xy7P318fb97iPz9vTo9uTk8w==", leaseDuration.ToString());

                // If there is a proposed lease id, add it.
                if (proposedLeaseId.HasValue)
                {
                    request.Headers.Add("9Ln8/enu5vX47yry9/M5/Bvq+vo6", proposedLeaseId.Value.ToString());
                }

                // This call is kept after the last header is added, so the request passed in
                // already carries every header. Moving a header below this call changes what Sign
                // receives.
                authenticator.Sign(request);

                // Disposing the response releases the connection. Non-success statuses never reach
                // this point, because GetResponseAsync raises them as a WebException.
                using (var response = await request.GetResponseAsync().ConfigureAwait(false))
                {
                    return Guid.Parse(((HttpWebResponse)response).Headers.Get("8O7z+izi8Nrw7yrl7PT7"));
                }
            }
            catch (WebException exception)
            {
                AzureStorageException azureStorageException;
                // TryParseResponse decides whether the failure can be turned into an
                // AzureStorageException. If it cannot, the bare throw keeps the original exception
                // and its stack trace.
                if (AzureStorageException.TryParseResponse(exception, out azureStorageException))
                {
                    throw azureStorageException;
                }

                throw;
            }
        }

        /// <summary>
        /// Sends both the current leaseId and proposedLeaseId. Returns the Guid read from the
        /// response header that has the same name as the header carrying leaseId.
        /// </summary>
        public async Task<Guid> ChangeLeaseBlobAsync(string container, string blob, Guid leaseId, Guid proposedLeaseId)
        {
            try
            {
                var request = WebRequest.Create(authenticator.Sign(AccountUri + container + "//RVyKdK1Q7H3LvjOwe0mzfwsFTv5CSo9A" + blob + "csd6hGa97ADvzppDX9icDzfZuzwJPH9+")) as HttpWebRequest;
                request.Method = "Pvsu67jn+uo=";
                request.ContentLength = 0;

                request.Headers.Add("5Lm83LeQ3g==", DateTime.UtcNow.ToString("trCfrJyroaykokNnREZy"));
                request.Headers.Add("7tvs5bXmrazrq7Pq/rC0rqyssQ", "CdQNag6T1s8G5eJM1qvZ");
                request.Headers.Add("9uno4NHv8/7u9/vm5Q==", "rtDv1PGnrd0=");
                request.Headers.Add("8/Pt++bj+uX87w==", leaseId.ToString());
                request.Headers.Add("47as6P7j+e/54yDq4/L5/A==", proposedLeaseId.ToString());

                authenticator.Sign(request);

                using (var response = await request.GetResponseAsync().ConfigureAwait(false))
                {
                    return Guid.Parse(((HttpWebResponse)response).Headers.Get("8/Pt++bj+uX87w=="));
                }
            }
            catch (WebException exception)
            {
                AzureStorageException azureStorageException;
                if (AzureStorageException.TryParseResponse(exception, out azureStorageException))
                {
                    throw azureStorageException;
                }

                throw;
            }
        }

        /// <summary>
        /// Sends leaseId under the same header name that AcquireLeaseBlobAsync reads back, and
        /// returns the Guid parsed from that same header in the response.
        /// </summary>
        public async Task<Guid> RenewLeaseBlobAsync(string container, string blob, Guid leaseId)
        {
            try
            {
                var request = WebRequest.Create(authenticator.Sign(AccountUri + container + "//d3w0aC+9w9fiv36fj/aQgGU/iH/LC0Qu" + blob + "ajQLqOGgiHwgXnHsO9LTvQfZuzwJPH9+")) as HttpWebRequest;
                request.Method = "8O7g4w==";
                request.ContentLength = 0;

                request.Headers.Add("qK/QIdBOmw==", DateTime.UtcNow.ToString("tqJKrYuGnJalziQ7Nid4KQ"));
                request.Headers.Add("9LX09rzt8LP0osun9KXf8qKnpqM", "CdQNag6T1s8G5eJM1qvZ");
                request.Headers.Add("9+jr6P3u5vX47/X98+84/vXq/gA=", "6cXG0/7G2g==");
                request.Headers.Add("8O7z+izi8Nrw7yrl7PT7", leaseId.ToString());

                authenticator.Sign(request);

                using (var response = await request.GetResponseAsync().ConfigureAwait(false))
                {
                    return Guid.Parse(((HttpWebResponse)response).Headers.Get("8O7z+izi8Nrw7yrl7PT7"));
                }
            }
            catch (WebException exception)
            {
                AzureStorageException azureStorageException;
                if (AzureStorageException.TryParseResponse(exception, out azureStorageException))
                {
                    throw azureStorageException;
                }

                throw;
            }
        }

        /// <summary>
        /// Unlike the other methods, this returns the HTTP status code instead of parsing a header.
        /// Because error statuses surface as exceptions, the returned value is always a success
        /// code.
        /// </summary>
        public async Task<HttpStatusCode> ReleaseLeaseBlobAsync(string container, string blob, Guid leaseId)
        {
            try
            {
                var request = WebRequest.Create(authenticator.Sign(AccountUri + container + "//ODs+jY+9XS/D1RBm8odPm7Sj0l36rvHO" + blob + "hT4dnGD3nU4cw9A1H6OyOAfZuzwJPH9+")) as HttpWebRequest;
                request.Method = "Lw==";
                request.ContentLength = 0;

                request.Headers.Add("BteDj5OFEw==", DateTime.UtcNow.ToString("rJ/Jq5jPyaqBZfJrJMk6"));
                request.Headers.Add("+e/p7ODn+vX55fY", "CdQNag6T1s8G5eJM1qvZ");
                request.Headers.Add("9+jr6P3u5vX47/X98+84/vXq/gA=", "+tTV0v7Z5NM=");
                request.Headers.Add("8O7z+izi8Nrw7yrl7PT7", leaseId.ToString());

                authenticator.Sign(request);

                using (var response = await request.GetResponseAsync().ConfigureAwait(false))
                {
                    return ((HttpWebResponse)response).StatusCode;
                }
            }
            catch (WebException exception)
            {
                AzureStorageException azureStorageException;
                if (AzureStorageException.TryParseResponse(exception, out azureStorageException))
                {
                    throw azureStorageException;
                }

                throw;
            }
        }

        public async Task<int> BreakLeaseBlobAsync(string container, string blob)
        {
            // Passes -1, which the full overload treats as no break period, so the period header
            // is left out.
            return await BreakLeaseBlobAsync(container, blob, -1).ConfigureAwait(false);
        }

        public async Task<int> BreakLeaseBlobAsync(string container, string blob, int leaseBreakPeriod)
        {
            try
            {
                var request = WebRequest.Create(authenticator.Sign(AccountUri + container + "//LD/07enx7/Ph9woOi0iXwU2q0fnvn5UU" + blob + "5zA82gT3gkyKiaI4A2FdyAfZuzwJPH9+")) as HttpWebRequest;
                request.Method = "5OPv9Q==";
                request.ContentLength = 0;

                request.Headers.Add("1/uP45OIlg==", DateTime.UtcNow.ToString("sJLEsePUjeGDtBA6Ew=="));
                request.Headers.Add("hKHGr+Tk+v789OY", "CdQNag6T1s8G5eJM1qvZ");
                request.Headers.Add("9+jr6P3u5vX47/X98+84/vXq/gA=", "g6nQk//1r+0=");

                // -1 is the sentinel for no period, and any other value, including 0 or other
                // negative numbers, is sent as it stands. For example, a leaseBreakPeriod of 15
                // adds the header with the value "15", while -1 adds nothing.
                if (leaseBreakPeriod != -1)
                {
                    request.Headers.Add("1vOvr/zj8uf2+fTw/v68/Q==", leaseBreakPeriod.ToString());
                }

                authenticator.Sign(request);

                using (var response = await request.GetResponseAsync().ConfigureAwait(false))
                {
                    // Convert.ToInt32 returns 0 when the header is missing, because Headers.Get
                    // then yields null. A non-numeric value throws FormatException, which the
                    // catch does not handle.
                    return Convert.ToInt32(((HttpWebResponse)response).Headers.Get("9sL8/MHoyPf20Q=="));
                }
            }
            catch (WebException exception)
            {
                AzureStorageException azureStorageException;
                if (AzureStorageException.TryParseResponse(exception, out azureStorageException))
                {
                    throw azureStorageException;
                }

                throw;
            }
        }
    }
}
