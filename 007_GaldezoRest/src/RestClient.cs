/*
 * Wraps HttpWebRequest as a client for a JSON/OData service. Each public operation does the same
 * steps: Write serializes any input entry into a MemoryStream, Request sends it, and the JSON
 * reply is parsed into a dictionary with the shared contract and mapped to a typed result by
 * Convert. Request calls Authenticate when the expires time has passed and retries once after a
 * 401. SendRequest builds each URL from the scheme-host-port Uri, the baseUri path prefix and the
 * caller's path, and adds the shared headers and the Accept value set through Metadata. Any status
 * an operation does not accept becomes a RestException built by CreateException.
 */
using System.Threading;
using Galdezo.Json;
using Galdezo.Rest.Model;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Galdezo.Rest
{
    public class RestClient
    {
        /// <summary>
        /// One contract is shared by every parse and by Write, so numeric enums, camelBack names,
        /// ISO 8601 dates and array-shaped dictionaries apply the same way in both directions.
        /// CreateException is the exception: it parses error bodies without this contract.
        /// </summary>
        private static readonly JsonObjectContract jsonObjectContract = new JsonObjectContract()
                                                                        {
                                                                            CallConstructor = CallConstructor.IfAvailable,
                                                                            DictionaryFormat = DictionaryFormat.Array,
                                                                            EnumFormat = EnumFormat.Numeric,
                                                                            MemberSerialization = MemberSerialization.OptOut,
                                                                            NameConversion      = JsonNameConverter.StrictCamelBack,
                                                                            DateTimeFormat      = DateTimeFormat.Iso8601
                                                                        };

        /// <summary>
        /// Holds only the scheme, host and port of the service; the path part is kept apart in
        /// baseUri so that it can be prefixed to, and stripped from, relative paths.
        /// </summary>
        protected readonly Uri                                      uri;
        /// <summary>
        /// SendRequest adds these headers to every request before the per-call headers. This class
        /// never adds to the collection; being protected, it can be reached from subclasses.
        /// </summary>
        protected readonly NameValueCollection                      headers = new NameValueCollection();
        private readonly Model.RestModel                            model;
        /// <summary>
        /// The service path with any trailing slash removed. For a service URI ending in "/api/",
        /// this is "/api". It is prefixed to every request path, cut from the front of paging links
        /// in List, and joined to entity paths in Add, Remove and Write.
        /// </summary>
        private readonly string                                     baseUri;
        /// <summary>
        /// Sent as the Accept header of every request. It keeps this value until Metadata is
        /// assigned.
        /// </summary>
        private          string                                     requestAccept = "application/json;charset=UTF-8";
        private          ODataMetadata                              metadata;
        /// <summary>
        /// Starts at MinValue so the first Request always calls Authenticate before sending.
        /// </summary>
        protected        DateTime                                   expires       = DateTime.MinValue;
        /// <summary>
        /// When set, it is attached to each request's ServerCertificateValidationCallback in
        /// SendRequest.
        /// </summary>
        private          RemoteCertificateValidationCallback        certificateValidation;

        public ODataMetadata Metadata
        {
            get { return this.metadata; }
            set
            {
                this.metadata =  value;
                // The default value falls back to a plain JSON Accept. Any other value has its
                // name lower-cased after "odata=", so a value whose ToString gives "Full" yields
                // "application/json;odata=full".
                this.requestAccept = value == default(ODataMetadata) ? "application/json; charset=utf-8" : "application/json;odata=" + this.Metadata.ToString().ToLower();
            }
        }

        public RestModel Model
        {
            get { return this.model; }
        }

        public RemoteCertificateValidationCallback CertificateValidation
        {
            get { return this.certificateValidation; }
            set { this.certificateValidation = value; }
        }

        public RestClient(Uri service)
                : this(new RestModel(), service)
        {
        }

        public RestClient(RestModel model, Uri service)
        {
            this.model   = model;
            this.uri     = new Uri(service.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.StrongPort, UriFormat.Unescaped));
            this.baseUri = service.AbsolutePath.TrimEnd('/');
        }

        /// <summary>
        /// Appends the parameters to path as an escaped query string. The first one uses '?' unless
        /// path already has a '?', and every later one uses '&amp;'. For example, "/items" with
        /// {a:1, b:null} gives "/items?a=1&amp;b", and "/items?x=1" with {a:1} gives
        /// "/items?x=1&amp;a=1". A null value writes the key with no '='. An empty dictionary
        /// returns path unchanged.
        /// </summary>
        public string ConstructPath(string path, IDictionary<string, object> parameters)
        {
            StringBuilder builder    = new StringBuilder();
            int           startIndex = path.IndexOf('?');
            // Only whether a '?' exists matters here. The index counts parameters written, and it
            // starts at 1 when the path already has a query so that '&' is used from the first
            // parameter.
            int           index      = startIndex == -1 ? 0 : 1;

            builder.Append(path);

            foreach (KeyValuePair<string, object> parameter in parameters)
            {
                builder.Append(index++ == 0 ? '?' : '&');
                builder.Append(Uri.EscapeDataString(parameter.Key));

                if (parameter.Value != null)
                {
                    builder.Append('=');
                    builder.Append(Uri.EscapeDataString(parameter.Value.ToString()));
                }
            }

            return builder.ToString();
        }

        private string TrimODataQuery(string uri)
        {
            // Cuts everything from "$skiptoken=" onward. This makes paged requests hand Convert
            // the same relative path as the first page: "/items?$skiptoken=20" becomes "/items?".
            // A path with no skiptoken is returned as is.
            int end = uri.IndexOf("$skiptoken=");

            if (end == -1)
            {
                return uri;
            }

            return uri.Substring(0, end);
        }

        /// <summary>
        /// Maps a parsed JSON object onto T through the RestType the model holds for T. A complex
        /// type loads from the whole dictionary. Any other type loads from the value under "local"
        /// and needs that key. The client, the path without its skiptoken and the inheritParent
        /// flag are handed on to the type's Load.
        /// </summary>
        private T Convert<T>(string relative, Dictionary<string, object> values, bool inheritParent = false)
        {
            RestType type = this.model.Get(typeof(T));
            object   initialInput;

            if (type is RestComplexType)
            {
                initialInput = values;
            }
            else if (!values.TryGetValue("local", out initialInput))
            {
                // A reply to a non-complex type with no "local" member cannot be mapped, so the
                // call fails here rather than inside Load.
                throw new RestBadRequestException("Invalid response entity, a entity that does not map to the base class must have a local property");
            }

            return (T)type.Load(this, this.TrimODataQuery(relative), initialInput, inheritParent);
        }

        public void Action(string path)
        {
            // POST with no body, which SendRequest sends with ContentLength 0. Both 204 and 200
            // count as success, and any other status throws.
            using (HttpWebResponse response = this.Request(RestMethodType.POST, path, null, new Dictionary<string, string>() { { "expect", "204" } }))
            {
                if (response.StatusCode != HttpStatusCode.NoContent)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        return;
                    }

                    throw CreateException(response);
                }
            }
        }

        public void Action(string path, Dictionary<string, object> parameters)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The parameters become a free-form entry. It is written with Create access so
                // that only creatable navigation properties are bound.
                RestCustomEntry entry = this.model.CreateEntry(parameters);

                // Write rewinds the stream to 0, so Request sends the whole body and can rewind it
                // again for a 401 retry.
                this.Write(stream, entry, RestPropertyAccessFlags.Create);
                using (HttpWebResponse response = this.Request(RestMethodType.POST, path, stream, new Dictionary<string, string>() { { "expect", "204" } }))
                {
                    if (response.StatusCode != HttpStatusCode.NoContent)
                    {
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            return;
                        }

                        throw CreateException(response);
                    }

                    return;
                }
            }
        }

        public T Action<T>(string path, string overridePath) where T : class
        {
            // This response is not in a using block because a Stream result hands the live
            // response stream to the caller. The caller must dispose that stream to release the
            // connection. For any other T, the using block below disposes the response after
            // parsing.
            HttpWebResponse response = this.Request(RestMethodType.POST, path, null, new Dictionary<string, string>() { { "expect", "200" } });

            if (response.StatusCode == HttpStatusCode.OK)
            {
                if (typeof(T) == typeof(Stream))
                {
                    return response.GetResponseStream() as T;
                }

                using (HttpWebResponse tempResponse = response)
                {
                    Dictionary<string, object> values = JsonSerializer.FromStream<Dictionary<string, object>>(response.GetResponseStream(), jsonObjectContract);

                    if (values == null)
                    {
                        throw new RestBadRequestException("Unable to parse return value");
                    }

                    // overridePath, when given, replaces path as the relative path used to load
                    // the result.
                    return this.Convert<T>(overridePath ?? path, values, true);
                }
            }

            throw CreateException(response);
        }

        public T Action<T>(string path) where T : class
        {
            // The cast picks this overload: a bare null would match both the string and the
            // Dictionary second parameter.
            return this.Action<T>(path, (string)null);
        }

        public T Action<T>(string path, Dictionary<string, object> parameters, string overridePath) where T : class
        {
            using (MemoryStream stream = new MemoryStream())
            {
                RestCustomEntry entry = this.model.CreateEntry(parameters);

                this.Write(stream, entry, RestPropertyAccessFlags.Create);
                // As in the body-less overload, the response stays open when T is Stream and is
                // disposed after parsing otherwise.
                HttpWebResponse response = this.Request(RestMethodType.POST, path, stream, new Dictionary<string, string>() { { "expect", "200" } });

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    if (typeof(T) == typeof(Stream))
                    {
                        return response.GetResponseStream() as T;
                    }

                    using (HttpWebResponse tempResponse = response)
                    {
                        Dictionary<string, object> values = JsonSerializer.FromStream<Dictionary<string, object>>(response.GetResponseStream(), jsonObjectContract);

                        if (values == null)
                        {
                            throw new RestBadRequestException("Unable to parse return value");
                        }

                        return this.Convert<T>(overridePath ?? path, values, true);
                    }
                }

                throw CreateException(response);
            }
        }

        public T Action<T>(string path, Dictionary<string, object> parameters) where T : class
        {
            // Passes a null overridePath, so the result is loaded relative to the request path
            // itself.
            return this.Action<T>(path, parameters, null);
        }

        /// <summary>
        /// Uploads a raw stream as the request body. When a filename is given, it goes in a
        /// content-description header. A reply of 201 or 200 is parsed into T, and 204 returns
        /// default(T).
        /// </summary>
        public T Create<T>(string path, Stream input, string filename = null) where T : IRestClientEntity
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The 28,800,000 ms timeout is eight hours. Passing any timeout makes SendRequest
                // turn off write buffering, so a seekable input is streamed with its Length as
                // ContentLength and a non-seekable one is sent chunked.
                using (HttpWebResponse response = this.Request(RestMethodType.POST, path, input, string.IsNullOrEmpty(filename) ? new Dictionary<string, string>() { { "expect", "201" } } : new Dictionary<string, string>() { { "content-description", filename }, { "expect", "201" } }, 28800000))
                {
                    if (response.StatusCode == HttpStatusCode.Created || response.StatusCode == HttpStatusCode.OK)
                    {
                        Dictionary<string, object> values = JsonSerializer.FromStream<Dictionary<string, object>>(response.GetResponseStream(), jsonObjectContract);

                        if (values == null)
                        {
                            throw new RestBadRequestException("Unable to parse return value");
                        }

                        return this.Convert<T>(path, values, true);
                    }

                    if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        return default(T);
                    }

                    throw CreateException(response);
                }
            }
        }

        /// <summary>
        /// Links an existing entity to the collection at path by POSTing a body that carries only a
        /// "local" property with the entity's full path. A baseUri of "/api" and an input Path of
        /// "/tags/2" send "/api/tags/2". Success is 201, 204 or 200.
        /// </summary>
        public void Add<T>(string path, T input) where T : IRestClientEntity
        {
            using (MemoryStream stream = new MemoryStream())
            {
                RestCustomEntry localEntry;
                string          uri = this.baseUri + input.Path;

                // This uses the default Read flags, so in Write only navigation properties
                // readable by the caller are considered for binding.
                this.Write(stream, localEntry = this.model.CreateEntry(new Dictionary<string, object>() { { "local", uri } }));

                using (HttpWebResponse response = this.Request(RestMethodType.POST, path, stream, new Dictionary<string, string>() { { "expect", "201" } }))
                {
                    if (response.StatusCode != HttpStatusCode.NoContent && response.StatusCode != HttpStatusCode.OK)
                    {
                        if (response.StatusCode == HttpStatusCode.Created)
                        {
                            return;
                        }

                        throw CreateException(response);
                    }

                    return;
                }
            }
        }

        public T Set<T>(string path, T input) where T : IRestClientEntity
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The entry is built from the input alone, without a type argument. Unlike Create,
                // the result is loaded without inheritParent.
                RestMappedEntry entry = this.model.ToEntry(input);

                this.Write(stream, entry, RestPropertyAccessFlags.Create);
                using (HttpWebResponse response = this.Request(RestMethodType.POST, path, stream, new Dictionary<string, string>() { { "expect", "200" } }))
                {
                    if (response.StatusCode == HttpStatusCode.Created || response.StatusCode == HttpStatusCode.OK)
                    {
                        Dictionary<string, object> values = JsonSerializer.FromStream<Dictionary<string, object>>(response.GetResponseStream(), jsonObjectContract);

                        if (values == null)
                        {
                            throw new RestBadRequestException("Unable to parse return value");
                        }

                        return this.Convert<T>(path, values);
                    }

                    if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        return default(T);
                    }

                    throw CreateException(response);
                }
            }
        }

        public T Create<T>(string path, T input) where T : IRestClientEntity
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The entry is built against typeof(T), the declared type rather than only the
                // runtime object. The reply, on 201 or 200, is loaded with inheritParent set; 204
                // yields default(T).
                RestMappedEntry entry = this.model.ToEntry(input, typeof(T));

                this.Write(stream, entry, RestPropertyAccessFlags.Create);
                using (HttpWebResponse response = this.Request(RestMethodType.POST, path, stream, new Dictionary<string, string>() { { "expect", "200" } }))
                {
                    if (response.StatusCode == HttpStatusCode.Created || response.StatusCode == HttpStatusCode.OK)
                    {
                        Dictionary<string, object> values = JsonSerializer.FromStream<Dictionary<string, object>>(response.GetResponseStream(), jsonObjectContract);

                        if (values == null)
                        {
                            throw new RestBadRequestException("Unable to parse return value");
                        }

                        return this.Convert<T>(path, values, true);
                    }

                    if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        return default(T);
                    }

                    throw CreateException(response);
                }
            }
        }

        /// <summary>
        /// On 200 the caller gets the live response stream and must dispose it to close the
        /// response. On 204 the response is disposed and Stream.Null is returned. Any other status
        /// is disposed and thrown.
        /// </summary>
        public Stream Get(string path)
        {
            HttpWebResponse response = this.Request(RestMethodType.GET, path, null);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                return response.GetResponseStream();
            }

            using (response)
            {
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    return Stream.Null;
                }

                throw CreateException(response);
            }
        }

        public Stream Get<T>(T input) where T : IRestClientEntity
        {
            // The path is "$all" followed directly by the escaped ID and "/$value". An ID of "a b"
            // gives "$alla%20b/$value", which SendRequest then prefixes with baseUri.
            HttpWebResponse response = this.Request(RestMethodType.GET, "$all" + Uri.EscapeDataString(input.ID) + "/$value", null);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                return response.GetResponseStream();
            }

            using (response)
            {
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    return Stream.Null;
                }

                throw CreateException(response);
            }
        }

        /// <summary>
        /// Reads one JSON object and maps it onto T. A 204 reply returns default(T), which is null
        /// for reference types, instead of throwing.
        /// </summary>
        public T Get<T>(string path)
        {
            using (HttpWebResponse response = this.Request(RestMethodType.GET, path, null))
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Dictionary<string, object> values = JsonSerializer.FromStream<Dictionary<string, object>>(response.GetResponseStream(), jsonObjectContract);

                    if (values == null)
                    {
                        throw new RestBadRequestException("Unable to parse return value");
                    }

                    return this.Convert<T>(path, values);
                }

                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    return default(T);
                }

                throw CreateException(response);
            }
        }

        /// <summary>
        /// A lazy iterator: no request is made until enumeration starts, and each later page is
        /// fetched only when the caller reads past the items of the page before. The using block
        /// disposes the current response when enumeration stops early.
        /// </summary>
        public IEnumerable<T> List<T>(string path) where T : IRestClientEntity
        {
            string next = path;

            while (next != null)
            {
                using (HttpWebResponse response = this.Request(RestMethodType.GET, next, null))
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        Dictionary<string, object> values = JsonSerializer.FromStream<Dictionary<string, object>>(response.GetResponseStream(), jsonObjectContract);

                        if (values == null)
                        {
                            throw new RestBadRequestException("Unable to parse return value");
                        }

                        object nextValue;

                        if (values.TryGetValue("odata.nextLink", out nextValue))
                        {
                            next = nextValue == null ? null : nextValue.ToString();

                            // Paging links that carry the service path are made relative again,
                            // because SendRequest always prefixes baseUri. With baseUri "/api",
                            // "/api/items?$skiptoken=10" becomes "/items?$skiptoken=10". A link
                            // that does not start with baseUri is used as it stands.
                            if (next != null && next.StartsWith(this.baseUri, StringComparison.OrdinalIgnoreCase))
                            {
                                next = next.Substring(this.baseUri.Length);
                            }
                        }
                        else
                        {
                            next = null;
                        }

                        // Every page is converted against the first page's path, not against next.
                        // The items come from Convert on IEnumerable<T>, which uses the "local"
                        // member of the reply.
                        foreach (T item in this.Convert<IEnumerable<T>>(path, values))
                        {
                            yield return item;
                        }
                    }
                    else if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        // A 204 on any page ends the sequence, keeping the items already yielded.
                        yield break;
                    }
                    else
                    {
                        throw CreateException(response);
                    }
                }
            }
        }

        /// <summary>
        /// An eager version of List. An out parameter cannot be used in an iterator, so every page
        /// is read into one list before returning. Here count is the server's "odata.count" from
        /// the last page read, not the number of items returned.
        /// </summary>
        public IEnumerable<T> List<T>(string path, out int count) where T : IRestClientEntity
        {
            string    next;
            List<T>   list = null;

            next = path;
            count = 0;

            while (next != null)
            {
                using (HttpWebResponse response = this.Request(RestMethodType.GET, next, null))
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        Dictionary<string, object> values = JsonSerializer.FromStream<Dictionary<string, object>>(response.GetResponseStream(), jsonObjectContract);

                        if (values == null)
                        {
                            throw new RestBadRequestException("Unable to parse return value");
                        }

                        object countValue;

                        if (values.TryGetValue("odata.count", out countValue))
                        {
                            // Qualified with System because the class's own generic Convert method
                            // hides the static Convert class.
                            count = System.Convert.ToInt32(countValue);
                        }
                        else
                        {
                            // A page without "odata.count" resets count to 0, even if an earlier
                            // page reported one.
                            count = 0;
                        }

                        object nextValue;

                        if (values.TryGetValue("odata.nextLink", out nextValue))
                        {
                            next = nextValue == null ? null : nextValue.ToString();

                            if (next != null && next.StartsWith(this.baseUri, StringComparison.OrdinalIgnoreCase))
                            {
                                next = next.Substring(this.baseUri.Length);
                            }
                        }
                        else
                        {
                            next = null;
                        }

                        if (list == null)
                        {
                            // The list is sized from the first page's count. With no count it
                            // starts empty and grows.
                            list = new List<T>(count);
                        }

                        list.AddRange(this.Convert<IEnumerable<T>>(path, values));
                        continue;
                    }

                    if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        // A 204 on the first page gives an empty list, and on a later page it
                        // gives the items gathered so far.
                        return list ?? new List<T>();
                    }

                    throw CreateException(response);
                }
            }

            // Reached after the last page with no nextLink. If path itself is null, the loop never
            // runs and this returns null.
            return list;
        }

        /// <summary>
        /// Sends a PATCH with Modify access, limited to the named properties. Since properties is a
        /// params array, calling with no names passes an empty array, not null. Write then uses a
        /// selector with no names instead of the wildcard, and binds no navigation properties.
        /// </summary>
        public T Patch<T>(string path, T input, params string[] properties) where T : IRestClientEntity
        {
            using (MemoryStream stream = new MemoryStream())
            {
                RestMappedEntry entry = this.model.ToEntry(input, typeof(T));

                this.Write(stream, entry, RestPropertyAccessFlags.Modify, properties);
                using (HttpWebResponse response = this.Request(RestMethodType.PATCH, path, stream, new Dictionary<string, string>() { { "expect", "200" } }))
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        Dictionary<string, object> values = JsonSerializer.FromStream<Dictionary<string, object>>(response.GetResponseStream(), jsonObjectContract);

                        if (values == null)
                        {
                            throw new RestBadRequestException("Unable to parse return value");
                        }

                        return this.Convert<T>(path, values);
                    }

                    if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        return default(T);
                    }

                    throw CreateException(response);
                }
            }
        }

        public void Delete(string path)
        {
            // DELETE sends no body. Both 204 and 200 are success, and any other status throws.
            using (HttpWebResponse response = this.Request(RestMethodType.DELETE, path, null))
            {
                if (response.StatusCode != HttpStatusCode.NoContent)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        return;
                    }

                    throw CreateException(response);
                }
            }
        }

        /// <summary>
        /// Unlinks an entity by sending DELETE to path with the entity's full path in "$to". With
        /// path "/items/1/tags", baseUri "/api" and input Path "/tags/2", the request is
        /// "/items/1/tags?$to=%2Fapi%2Ftags%2F2".
        /// </summary>
        public void Remove<T>(string path, T input) where T : IRestClientEntity
        {
            string uri = this.baseUri + input.Path;

            using (HttpWebResponse response = this.Request(RestMethodType.DELETE, path + "?$to=" + Uri.EscapeDataString(uri), null))
            {
                if (response.StatusCode != HttpStatusCode.NoContent)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        return;
                    }

                    throw CreateException(response);
                }
            }
        }

        /// <summary>
        /// Turns a failed response (and the REST fault in its body) into a <see cref="RestException"/>.
        /// </summary>
        public static Exception CreateError(HttpWebResponse httpWebResponse) => CreateException(httpWebResponse);

        /// <summary>
        /// Builds the exception but does not throw it; every caller throws the result. Any failure
        /// to read or parse the error body is swallowed, so a missing or non-JSON body still yields
        /// a RestException with the real status code and "Unknown" for code and message.
        /// </summary>
        private static Exception CreateException(HttpWebResponse httpWebResponse)
        {
            RestErrorResponse errorResponse = null;

            try
            {
                errorResponse = JsonSerializer.FromStream<RestErrorResponse>(httpWebResponse.GetResponseStream());
            }
            catch
            {
            }

            return new RestException(httpWebResponse.StatusCode, errorResponse?.Error?.Code ?? "Unknown", errorResponse?.Error?.Message ?? "Unknown");
        }

        private HttpWebResponse SendRequest(RestMethodType type, string path, Stream input, Dictionary<string, string> headers = null, int? timeout = null)
        {
            // Joining baseUri and path as text means path must begin with '/'. With baseUri
            // "/api", the path "items" would resolve to "/apiitems".
            Uri  relativeUri = new Uri(this.uri, this.baseUri + path);
            var  httpReq     = (HttpWebRequest)WebRequest.Create(relativeUri);

            httpReq.Method               = type.ToString();
            httpReq.Host                 = relativeUri.DnsSafeHost;
            httpReq.Accept               = this.requestAccept;
            // The shared headers go first; per-call headers added below come after them.
            httpReq.Headers.Add(this.headers);
            httpReq.AllowAutoRedirect    = true;
            httpReq.AutomaticDecompression = DecompressionMethods.GZip;

            // Turning off write buffering lets long uploads stream without being held in memory,
            // and Timeout is in milliseconds. Without a timeout argument, the request keeps the
            // platform's default buffering and timeout.
            if (timeout != null)
            {
                httpReq.AllowWriteStreamBuffering = false;
                httpReq.Timeout                   = timeout.Value;
            }

            if (this.CertificateValidation != null)
            {
                httpReq.ServerCertificateValidationCallback += this.CertificateValidation;
            }

            if (headers != null)
            {
                foreach (var header in headers)
                {
                    // Content-Type cannot be set through the Headers collection of an
                    // HttpWebRequest, so it is routed to the ContentType property.
                    if (header.Key.Equals("content-type", StringComparison.OrdinalIgnoreCase))
                    {
                        httpReq.ContentType = header.Value;
                    }
                    else
                    {
                        httpReq.Headers.Add(header.Key,  header.Value);
                    }
                }
            }

            // Only PATCH, POST and PUT send a body; GET and DELETE ignore input.
            switch (type)
            {
                case RestMethodType.PATCH:
                case RestMethodType.POST:
                case RestMethodType.PUT:
                    if (input != null && input != Stream.Null)
                    {
                        if (input.CanSeek)
                        {
                            // Length is the full stream length, whatever its Position. CopyTo
                            // copies from the current Position, so callers must pass a rewound
                            // stream: Write rewinds it, and so does Request before a retry.
                            httpReq.ContentLength = input.Length;
                        }
                        else if (!httpReq.AllowWriteStreamBuffering)
                        {
                            // A non-seekable stream has no known length, so it can only be sent
                            // chunked once buffering is off. With buffering on, the request
                            // buffers the body itself.
                            httpReq.SendChunked = true;
                        }

                        using (var stream = httpReq.GetRequestStream())
                        {
                            input.CopyTo(stream);
                        }
                    }
                    else
                    {
                        // Body-carrying methods with no input still send an explicit zero length.
                        httpReq.ContentLength = 0;
                    }
                    break;
            }

            try
            {
                return (HttpWebResponse)httpReq.GetResponse();
            }
            catch (WebException e)
            {
                // Status errors such as 404 or 500 come back as a WebException carrying the
                // response. Returning that response lets every caller handle the status itself.
                var response = (HttpWebResponse)e.Response;

                if (response == null)
                {
                    // Failures with no response, such as DNS or connection errors, are rethrown
                    // unchanged.
                    throw;
                }

                return response;
            }
        }

        private HttpWebResponse Request(RestMethodType type, string path, Stream input, Dictionary<string, string> headers = null, int? timeout = null)
        {
            // The base Authenticate sets expires to MaxValue, so after the first call this check
            // is false unless an override sets an earlier expiry.
            bool needsAuthentication = DateTime.UtcNow > this.expires;

            if (needsAuthentication)
            {
                this.Authenticate();
            }

            var response = this.SendRequest(type, path, input, headers, timeout);

            // A 401 re-authenticates and retries exactly once. If the retry also returns 401, that
            // response goes back to the caller, which turns it into an exception.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                this.Authenticate();

                response.Dispose();

                // A seekable body is rewound so the retry sends it in full. A non-seekable one has
                // already been read and cannot be rewound.
                if (input != null && input.CanSeek)
                {
                    input.Position = 0;
                }

                // The retry passes null headers, so per-call headers such as "expect",
                // "content-description" or a content type are not sent on this second attempt. The
                // shared headers still are.
                return this.SendRequest(type, path, input, null, timeout);
            }

            return response;
        }

        /// <summary>
        /// Serializes an entry as one JSON object. WriteStart writes the entry's own members,
        /// filtered by the selector and access flags. The loop then adds the navigation properties
        /// to single entities as OData bind links.
        /// </summary>
        private void Write(Stream stream, RestEntry entry, RestPropertyAccessFlags flags = RestPropertyAccessFlags.Read, IEnumerable<string> properties = null)
        {
            // The set matches names case-insensitively. It is null when no names were given, which
            // lets every property through.
            HashSet<string>     set       = properties == null ? null : new HashSet<string>(properties, StringComparer.OrdinalIgnoreCase);
            RestEntryWriter     writer    = new RestEntryWriter(new JsonStreamWriter(jsonObjectContract, stream, true));

            writer.WriteStart(entry, properties != null ? new RestEntrySelector(properties) : RestEntrySelector.Wildcard, flags, null);

            foreach (RestPropertyType description in entry.Type.Properties)
            {
                if (description is RestNavigationPropertyType)
                {
                    // A property is included only if its Access has every bit in flags, not just
                    // one of them.
                    if ((description.Access & flags) == flags)
                    {
                        if (set == null || set.Contains(description.Name))
                        {
                            // Navigation properties whose type is not a RestEntityType are skipped
                            // by this loop.
                            if (description.Type is RestEntityType)
                            {
                                RestEntry val = entry[description.Name].Value as RestEntry;

                                if (val != null)
                                {
                                    IRestClientEntity item = val.Resource as IRestClientEntity;

                                    if (item != null)
                                    {
                                        writer.WriteKeyValue(description.Name + "@odata.bind",  this.baseUri + item.Path);

                                        continue;
                                    }
                                }

                                // An empty link, or one whose resource is not a client entity, is
                                // written as an explicit null.
                                writer.WriteKeyValue(description.Name, null);
                            }
                        }
                    }
                }
            }

            writer.WriteEnd();

            // Rewinds the stream so that SendRequest, whose CopyTo starts at Position, sends the
            // body from its first byte.
            stream.Position = 0;
        }

        /// <summary>
        /// Request calls this before the first request, again whenever UtcNow passes expires, and
        /// after any 401. The base version only sets expires to MaxValue, so the time check never
        /// fires again.
        /// </summary>
        public virtual void Authenticate()
        {
            this.expires = DateTime.MaxValue;
        }
    }
}
