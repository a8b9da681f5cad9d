/*
 * Adapts a Galdezo.WebServer request to System.Web's HttpRequestBase so that code written against
 * that base class can read it. Almost every member forwards straight to the wrapped request, and
 * only Form does work of its own. On first access, Form creates an empty collection and calls
 * FillForm. FillForm reads the body from the input stream and, for url-encoded content, splits it
 * into name/value pairs through FillFormUrlEncodedFromParms. Later reads return the same
 * collection.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;
using Galdezo.WebServer;

namespace Galdezo.Server.IdentityProvider.Saml2
{
    public class HttpListenerRequestWrapper : HttpRequestBase
    {
        #region Variables

        /// <summary>
        /// Internal Http request
        /// </summary>
        private Galdezo.WebServer.HttpRequest _httpRequest;

        /// <summary>
        /// The form passed alongside the request
        /// </summary>
        NameValueCollection _form;

        #endregion

        #region Constructors

        /// <summary>
        /// Create new HttpListenerRequestWrapper out of HttpListener
        /// </summary>
        /// <param name="request">The httplistener request</param>
        public HttpListenerRequestWrapper(Galdezo.WebServer.HttpRequest request)
        {
            // A null request is rejected here, so every member below can use _httpRequest without
            // a check.
            _httpRequest = request ?? throw new ArgumentNullException("HttpListenerRequestWrapper cannot use null");
        }
        #endregion

        #region Overrides

        public override string ContentType => _httpRequest.ContentType;

        public override string RequestType => _httpRequest.Method;

        public override string HttpMethod => _httpRequest.Method;

        public override Stream InputStream => _httpRequest.InputStream;

        public override bool IsLocal => _httpRequest.IsLocal;

        public override bool IsSecureConnection => _httpRequest.IsSecureConnection;

        public override String RawUrl => _httpRequest.RawUrl;

        public override Uri Url => _httpRequest.Url;

        public override Uri UrlReferrer => _httpRequest.UrlReferrer;

        public override String UserAgent => _httpRequest.UserAgent;

        public override NameValueCollection Headers => _httpRequest.Headers;

        public override NameValueCollection QueryString => _httpRequest.QueryString;

        public override NameValueCollection Form
        {
            get
            {
                // The collection is assigned before FillForm runs because
                // FillFormUrlEncodedFromParms adds to _form directly. Caching it also means the
                // input stream is read at most once, even when the body was skipped or short and
                // the form stayed empty.
                if (_form == null)
                {
                    _form = new NameValueCollection();
                    FillForm();
                }

                return _form;
            }
        }

        #endregion

        #region Implementation

        /// <summary>
        /// Performs a case-insensitive comparison to determine whether the specified string matches the beginning of this string.
        /// </summary>
        /// <param name="superSet">The superSet</param>
        /// <param name="subSet">The subSet</param>
        /// <returns></returns>
        private static bool StartsWithIgnoreCase(string superSet, string subSet)
        {
            // Null or empty input on either side gives false, as does a prefix longer than the
            // text. Otherwise the first subSet.Length characters are compared ordinally, ignoring
            // case, so "Application/X-WWW-Form-Urlencoded; charset=utf-8" matches
            // "application/x-www-form-urlencoded".
            if (string.IsNullOrEmpty(superSet))
                return false;

            if (string.IsNullOrEmpty(subSet))
                return false;

            if (subSet.Length > superSet.Length)
                return false;

            return String.Compare(superSet, 0, subSet, 0, subSet.Length, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Fill the form
        /// </summary>
        /// <param name="data">The data</param>
        /// <param name="encoding">The encoding</param>
        private void FillFormUrlEncodedFromParms(byte[] data, Encoding encoding)
        {
            // A null array is treated as empty, so nothing is added.
            var count = ((data != null) ? data.Length : 0);
            for (var index1 = 0; index1 < count; ++index1)
            {
                // Each outer pass scans one pair. The inner loop runs to the next '&' (byte 38) or
                // the end and remembers only the first '=' (byte 61), so "a=b=c" yields name "a"
                // and value "b=c".
                var nodeToStart = index1;
                var index2 = -1;
                for (; index1 < count; ++index1)
                {
                    var ch = data[index1];
                    if (ch == 61)
                    {
                        if (index2 < 0)
                            index2 = index1;
                    }
                    
                    else if (ch == 38)
                        break;
                }
                string str1;
                string str2;

                // Without an '=' the whole segment becomes a value with a null name, so "a=1&b"
                // adds ("a","1") and then (null,"b").
                if (index2 >= 0)
                {
                    str1 = HttpUtility.UrlDecode(data, nodeToStart, index2 - nodeToStart, encoding);
                    str2 = HttpUtility.UrlDecode(data, index2 + 1, index1 - index2 - 1, encoding);
                }
                else
                {
                    str1 = null;
                    str2 = HttpUtility.UrlDecode(data, nodeToStart, index1 - nodeToStart, encoding);
                }

                _form.Add(str1, str2);
                // A trailing '&' adds one more pair with a null name and an empty value. For
                // "a=1&" the scan stops at index 3, which is count - 1, so (null,"") follows
                // ("a","1").
                if (index1 == count - 1 && data[index1] == 38)
                {
                    _form.Add((string)null, string.Empty);
                }
            }
        }

        /// <summary>
        /// Fills the form
        /// </summary>
        void FillForm()
        {
            // The body is skipped when it is absent, empty or larger than 2097152 bytes (2 MiB),
            // and the form then stays empty.
            if (_httpRequest.HasEntityBody == false)
                return;

            if (_httpRequest.ContentLength64 == 0 || _httpRequest.ContentLength64 > 2097152)
                return;

            var contentType = ContentType;

            if (string.IsNullOrEmpty(contentType))
                return;

            var encoding = _httpRequest.ContentEncoding;

            // Only the start of the content type is tested, so parameters such as a charset do not
            // matter, and the body is decoded with the request's ContentEncoding. Multipart
            // content throws an HttpException, and any other type leaves the form empty.
            if (StartsWithIgnoreCase(contentType, "application/x-www-form-urlencoded"))
            {
                // url encoded
                var s = new byte[_httpRequest.ContentLength64];
                // A single Read call is made. If it returns fewer bytes than ContentLength64, the
                // method returns and the form stays empty rather than holding a partial parse.
                var read = _httpRequest.InputStream.Read(s, 0, (int)_httpRequest.ContentLength64);
                if (read != (int)_httpRequest.ContentLength64)
                    return;

                try
                {
                    FillFormUrlEncodedFromParms(s, encoding);
                }
                catch (Exception e)
                {
                    // Any parsing failure is rethrown as an HttpException, with the original
                    // exception kept as the inner exception.
                    throw new HttpException("Unable to parse incoming bytes in remote Post operation", e);
                }
            }
            else if (StartsWithIgnoreCase(contentType, "multipart/form-data"))
            {
                // multipart
                throw new HttpException("Multipart not supported in SAML");
            }
        }

        #endregion
    }
}
