/*
 * Adapts a Galdezo.WebServer response to System.Web's HttpResponseBase. Every override forwards to
 * the wrapped response, so the content type, encoding, headers, status and redirects set through
 * the base class land on it. StatusCode converts between int and System.Net.HttpStatusCode in both
 * directions.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;
using Galdezo.WebServer;

internal class HttpResponseWrapper : HttpResponseBase
{
    #region Variables

    /// <summary>
    /// The internal httplistener response
    /// </summary>
    private Galdezo.WebServer.HttpResponse _httpResponse;

    #endregion

    #region Constructors

    /// <summary>
    /// Creates a new HttpResponseWrapper
    /// </summary>
    /// <param name="response"></param>
    public HttpResponseWrapper(Galdezo.WebServer.HttpResponse response)
    {
        // A null response is rejected, so the forwarding members need no checks.
        _httpResponse = response ?? throw new ArgumentNullException("HttpListenerResponseWrapper cannot use null");
    }
    #endregion

    #region Overrides

    public override Encoding ContentEncoding { get => _httpResponse.ContentEncoding; set => _httpResponse.ContentEncoding = value; }

    public override string ContentType { get => _httpResponse.ContentType; set => _httpResponse.ContentType = value; }

    public override NameValueCollection Headers => _httpResponse.Headers;

    public override Stream OutputStream => _httpResponse.OutputStream;

    public override string RedirectLocation { get => _httpResponse.RedirectLocation; set => _httpResponse.RedirectLocation = value; }

    /// <summary>
    /// The int is cast straight to HttpStatusCode, so 302 becomes HttpStatusCode.Found and reading
    /// it back gives 302.
    /// </summary>
    public override int StatusCode { get => (int)_httpResponse.StatusCode; set => _httpResponse.StatusCode = (System.Net.HttpStatusCode)value; }

    public override void Close()
    {
        _httpResponse.Close();
    }

    public override void Redirect(string url)
    {
        _httpResponse.Redirect(url);
    }

    public override void Redirect(string url, bool endResponse)
    {
        // This overload makes the same single-argument Redirect call on the wrapped response as
        // the overload above.
        _httpResponse.Redirect(url);
    }

    public override void AddHeader(string name, string value)
    {
        _httpResponse.AddHeader(name, value);
    }
    #endregion
}
