/*
 * Adapts an incoming web-server request into the REST layer's request context, and defines the
 * response holder that the REST layer fills in. Each HttpRestRequestContext constructor copies the
 * method, path, headers, session and query from its source. It then derives the metadata level,
 * read-only flag and markdown mode from those copied values. ReadBodyAsync later turns the stored
 * input stream into a model entry, a multipart decoder or the raw stream, depending on a header
 * value, and resolves annotated references through the service before returning. Callers store
 * per-request data in a locked dictionary, and RestResponse carries the status, body type and body
 * of the reply.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Galdezo.Rest;
using Galdezo.Rest.Model;
using Galdezo.Rest.QueryParser;
using Galdezo.Json;
using Galdezo.Common;
using Galdezo.WebServer;

internal sealed class HttpRestRequestContext : Galdezo.Rest.RestRequestContext
{
    #region Declarations

    /// <summary>
    /// Keys are compared ordinally, so "Key" and "key" are separate slots, and every access goes
    /// through a lock on this dictionary.
    /// </summary>
    private readonly Dictionary<string, object> data = new Dictionary<string, object>(System.StringComparer.Ordinal);
    /// <summary>
    /// Maps the request's method string to RestMethodType for seven methods. No comparer is given,
    /// so lookups are case-sensitive, and the constructors index the map directly, so an unlisted
    /// method string throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, RestMethodType> MethodTypes = new Dictionary<string, RestMethodType>()
    {
        [StringTable.lt("", 60393)] = RestMethodType.GET,
        [StringTable.lt("", 57567)] = RestMethodType.POST,
        [StringTable.lt("", 62689)] = RestMethodType.PUT,
        [StringTable.lt("", 59332)] = RestMethodType.DELETE,
        [StringTable.lt("", 59023)] = RestMethodType.HEAD,
        [StringTable.lt("", 62538)] = RestMethodType.OPTIONS,
        [StringTable.lt("", 62394)] = RestMethodType.PATCH,
    };
    private readonly Stream inputStream;
    private readonly RestMethodType method;
    private readonly RestPath path;
    private readonly NameValueCollection headers;
    private readonly object session;
    private readonly NameValueCollection query;
    /// <summary>
    /// Every constructor overwrites this initializer through ParseRequestOptions, which also starts
    /// from Minimal.
    /// </summary>
    private readonly ODataMetadataLevel metadata = ODataMetadataLevel.Minimal;
    private readonly bool readOnly;
    private readonly RestMarkdownOutput markdownOutput;
    private readonly RestService service;
    private readonly WrappedValue scope;
    private readonly RequestContext state;

    #endregion
    #region Properties

    public override RestMethodType Method => this.method;
    public override RestPath Path => this.path;
    public override NameValueCollection Headers => this.headers;
    public override object Session => this.session;
    public override NameValueCollection Query => this.query;
    public override ODataMetadataLevel Metadata => this.metadata;
    public override bool ReadOnly => this.readOnly;
    public override Galdezo.Rest.Model.RestModel Model => this.Service.Model;
    /// <summary>
    /// Null unless the context was built from a RequestContext, since that is the only constructor
    /// that sets State.
    /// </summary>
    public override Galdezo.Rest.RestTransaction Transaction => this.State?.Transaction;

    public RestMarkdownOutput MarkdownOutput => this.markdownOutput;
    public RestService Service => this.service;
    public WrappedValue Scope => this.scope;
    public RequestContext State => this.state;

    #endregion

    /// <summary>
    /// Builds the context straight from a web-server request with no scope or state, so Transaction
    /// is null and GET, HEAD and OPTIONS requests come out read-only.
    /// </summary>
    internal HttpRestRequestContext(RestService restService, Galdezo.WebServer.HttpRequest httpRequest, object session, RestPath path)
    {
        this.method = MethodTypes[httpRequest.Method];
        this.path = path;
        this.headers = httpRequest.Headers;
        this.session = session;
        this.query = httpRequest.QueryString;
        this.inputStream = httpRequest.InputStream;
        this.service = restService;
        this.scope = null;
        this.state = null;
        // Must stay last, because ParseRequestOptions reads Headers, Query, Method and State
        // through the properties and would see unset fields if moved up.
        this.ParseRequestOptions(out this.metadata, out this.readOnly, out this.markdownOutput);
    }

    /// <summary>
    /// Derived GET context for another path. It keeps the source's session and service but has
    /// empty headers, query and body, and drops the source's scope. As a result, metadata falls
    /// back to Minimal, markdown to Markdown, and the request is read-only.
    /// </summary>
    internal HttpRestRequestContext(HttpRestRequestContext httpRequestContext, RestPath path)
    {
        this.method = RestMethodType.GET;
        this.path = path;
        this.headers = new NameValueCollection();
        this.session = httpRequestContext.Session;
        this.query = new NameValueCollection();
        this.inputStream = Stream.Null;
        this.service = httpRequestContext.Service;
        this.scope = null;
        this.state = null;
        this.ParseRequestOptions(out this.metadata, out this.readOnly, out this.markdownOutput);
    }

    /// <summary>
    /// The session comes from the wrapped hosted value, which is also kept as Scope; State stays
    /// null, so the read-only rules match the first constructor.
    /// </summary>
    internal HttpRestRequestContext(RestService restService, WrappedValue hostedService, Galdezo.WebServer.HttpRequestStream httpRequestStream, RestPath path)
    {
        this.method = MethodTypes[httpRequestStream.Method];
        this.path = path;
        this.headers = httpRequestStream.Headers;
        this.session = hostedService.Value;
        this.query = httpRequestStream.QueryString;
        this.inputStream = httpRequestStream.InputStream;
        this.service = restService;
        this.scope = hostedService;
        this.state = null;
        this.ParseRequestOptions(out this.metadata, out this.readOnly, out this.markdownOutput);
    }

    /// <summary>
    /// This is the only constructor that sets State. It is assigned before ParseRequestOptions
    /// runs, so readOnly is false here whatever the method.
    /// </summary>
    internal HttpRestRequestContext(RestService restService, RequestContext hostedContext, Galdezo.WebServer.HttpRequestStream httpRequestStream, RestPath path)
    {
        this.method = MethodTypes[httpRequestStream.Method];
        this.path = path;
        this.headers = httpRequestStream.Headers;
        this.session = hostedContext.Context.Value;
        this.query = httpRequestStream.QueryString;
        this.inputStream = httpRequestStream.InputStream;
        this.service = restService;
        this.scope = hostedContext.Context;
        this.state = hostedContext;
        this.ParseRequestOptions(out this.metadata, out this.readOnly, out this.markdownOutput);
    }

    internal async Task<object> ReadBodyAsync(bool asObject = false)
    {
        if (this.inputStream == null)
            return null;

        // A missing header gives null and falls into the first branch.
        string contentTypeHeader = this.Headers[StringTable.lt("TX+OH24GP0lDJic0a0ZSCmZ_cw6KNA57MYZCwmA__", 59400)];

        if (string.IsNullOrWhiteSpace(contentTypeHeader))
        {
            // With no header, an empty stream means no body (null), and any other stream is handed
            // back unparsed.
            return this.inputStream == Stream.Null ? null : this.inputStream;
        }
        else if (contentTypeHeader.StartsWith(StringTable.lt("XIAinFcYQZ0ANpkf0V5x0Ab9Xg4WXg5TiXDYTiDDXD0WBEABKWdNgk3IN0CGB099YQZ0_2qQ94K706zWq1G6ku4Lc", 59222), StringComparison.OrdinalIgnoreCase))
        {
            // This branch uses a case-insensitive prefix match, so parameters after the media type
            // still select it. The decoder is advanced to its first part before anything reads it.
            var formParser = new MultipartDecoder(this.inputStream);
            await formParser.NextAsync().ConfigureAwait(false);

            // Only when the caller asks for an object and the first part's content type equals the
            // value the JSON branch below checks is that part read as entry data; otherwise
            // asObject has no effect.
            if (asObject && formParser.ContentType.Equals(StringTable.lt("WIaiXVGAu7WcW20oS9UF0FjB4QpkdiFMglyZ7miUfLjqdSXqI7TcR816UGz37W6yP3yceiZkTGm8Zgg3b7UbINWA8RQA_9", 60705), StringComparison.OrdinalIgnoreCase))
            {
                // A body that deserializes to anything but a key/value object, such as an array or
                // scalar, is rejected as a bad request.
                if (!(await JsonSerializer.FromStreamAsync(formParser).ConfigureAwait(false) is IDictionary<string, object> entryData))
                    throw new RestBadRequestException(StringTable.lt("i-9zKCdzwhy4wTArqmJYZvZqoMX72PuHyY2ICYG0tprr8B4KsZUw0u", 62977));

                // Advancing past the data part leaves the decoder on the next part, and the
                // decoder itself is stored under $blob, so the entry reads its blob from that
                // second part instead of buffering it here.
                await formParser.NextAsync().ConfigureAwait(false);
                entryData.Add(StringTable.lt("$blob", 63434), formParser);
                var blobEntry = this.Service.Model.CreateEntry(entryData);
                await this.ProcessEntriesAsync(blobEntry).ConfigureAwait(false);

                return blobEntry;
            }
            else
            {
                // Returned positioned on its first part; the caller reads parts from there.
                return formParser;
            }
        }
        else if (contentTypeHeader.Equals(StringTable.lt("WIaiXVGAu7WcW20oS9UF0FjB4QpkdiFMglyZ7miUfLjqdSXqI7TcR816UGz37W6yP3yceiZkTGm8Zgg3b7UbINWA8RQA_9", 60705), StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Reads the whole body as JSON; this branch needs an exact, case-insensitive
                // header match, unlike the prefix match above.
                if (!(await JsonSerializer.FromStreamAsync(this.inputStream).ConfigureAwait(false) is IDictionary<string, object> entryData))
                    throw new RestBadRequestException(StringTable.lt("i-9zKCdzwhy4wTArqmJYZvZqoMX72PuHyY2ICYG0tprr8B4KsZUw0u", 62977));

                var jsonEntry = this.Service.Model.CreateEntry(entryData);
                await this.ProcessEntriesAsync(jsonEntry).ConfigureAwait(false);

                return jsonEntry;
            }
            catch (JsonEmptyStreamException)
            {
                // An empty body yields null rather than a bad request.
                return null;
            }
        }
        else if (contentTypeHeader.Equals(StringTable.lt("SoQVcmia6C9kVT8i3sRCaISh70FMSbl2ABHM3g3p2mm100088B2", 59620), StringComparison.OrdinalIgnoreCase))
        {
            // The parse result must be exactly a Dictionary<string, object> by type; any other
            // shape, null included, is a bad request.
            if (!(await FormData.ParseAsync(this.inputStream).ConfigureAwait(false) is Dictionary<string, object> entryData))
                throw new RestBadRequestException(StringTable.lt("QXiHqPTchTf49pNhK4kbzriGOpoHKRBDSqqU", 58062));

            var formEntry = this.Service.Model.CreateEntry(entryData);
            await this.ProcessEntriesAsync(formEntry).ConfigureAwait(false);

            return formEntry;
        }

        // Header values matching no branch return the raw stream unparsed.
        return this.inputStream;
    }

    /// <summary>
    /// Splits a header value on ';' and skips part 0 as the media type, reading every later part as
    /// name=value. A part counts when its trimmed name matches the string-table parameter name
    /// (ignoring case) and its value parses to ODataMetadataLevel, and the last such part wins. For
    /// example, "x/y; p=v; p=w" gives three parts, and the two named parts are checked in order.
    /// </summary>
    private void ParseRequestOptions(out ODataMetadataLevel odataMetadata, out bool readOnly, out RestMarkdownOutput markdownOutput)
    {
        string acceptHeader = this.Headers[StringTable.lt("TgqrL7HiowmOQYBpsaRQ9nnQqQ9y_33BigSIl1jjG1", 62641)];
        odataMetadata = ODataMetadataLevel.Minimal;
        if (!string.IsNullOrWhiteSpace(acceptHeader))
        {
            string[] parts = acceptHeader.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int lo = 1; lo < parts.Length; ++lo)
            {
                // A limit of 2 keeps any further '=' inside the value, while a part with no '='
                // yields one element and is skipped.
                string[] options = parts[lo].Split(new char[] { '=' }, 2, StringSplitOptions.None);
                if (options.Length > 1 && string.Equals(options[0].Trim(), StringTable.lt("YiCuQaiSRHu9iKHsfx4pXtTnVmx6yLyJOQWVjdCHFur_ZyVTC", 62727), StringComparison.OrdinalIgnoreCase) &&
                    Enum.TryParse(options[1].Trim(), true, out ODataMetadataLevel odataMetadataLevel))
                {
                    odataMetadata = odataMetadataLevel;
                }
            }
        }

        // Query may be null here; a missing or unparseable value keeps Markdown, and parsing
        // ignores case.
        string markdownOp = Query?[StringTable.lt("UESLeocuXXerCTyM5oR6bb1wxRiISO", 60271)];
        markdownOutput = markdownOp != null && Enum.TryParse(markdownOp, true, out RestMarkdownOutput mo)
            ? mo
            : RestMarkdownOutput.Markdown;

        // Read-only holds only for GET, HEAD and OPTIONS with no hosted RequestContext; because it
        // reads State, the state field must be assigned before this call.
        readOnly = (this.State == null && (Method == RestMethodType.GET || Method == RestMethodType.HEAD || Method == RestMethodType.OPTIONS));
    }

    /// <summary>
    /// Walks the entry tree depth-first, so nested entries, whether direct or inside collections,
    /// are processed before this property's own annotation is resolved.
    /// </summary>
    private async Task ProcessEntriesAsync(RestCustomEntry Entry)
    {
        foreach (var kvp in Entry.Properties)
        {
            if (kvp.Value is RestCustomEntry entryValue)
                await this.ProcessEntriesAsync(entryValue).ConfigureAwait(false);
            else if (kvp.Value is IEnumerable<RestEntry> entryValues)
                foreach (var val in entryValues)
                    if (val is RestCustomEntry customEntry)
                        await this.ProcessEntriesAsync(customEntry).ConfigureAwait(false);

            // Properties without the annotation, or whose annotation value is null, are left
            // unchanged.
            if (!kvp.TryGetAnnotation(StringTable.lt("P6z1LZ6Kbza2P0Uf0Gd0DTJqjB9faJ9M4tJKIuPDc", 58145), out var strValue) || strValue.Value == null)
                continue;
            // The annotation value's string is resolved as an entity through the service using
            // this context. A found entity replaces the property's value, while a null result
            // throws a bad request carrying that string.
            var annotatedEntity = await this.Service.GetEntityAsync<IRestEntity>(this, strValue.Value.ToString()).ConfigureAwait(false);
            kvp.Value = annotatedEntity ?? throw new RestBadRequestException(
                StringTable.lt("a4DoMOuFVoltMijCWY1T0ijfRf4QTBvQmzDXXXuORpMu2pC7Jl04HBmPQ2bw2PSkgqKzm4UV3yDtkS3qh5uhlYmh8tpEe", 60430),
                strValue.Value.ToString());
        }
    }

    /// <summary>
    /// A missing key gives default(T), and a stored value of an incompatible type makes the cast
    /// throw InvalidCastException.
    /// </summary>
    public override T GetData<T>(string Key)
    {
        lock (this.data)
            return !this.data.TryGetValue(Key, out var value) ? default(T) : (T)value;
    }

    /// <summary>
    /// Overwrites any existing value for the key, and a null key makes the dictionary throw
    /// ArgumentNullException.
    /// </summary>
    public override void SetData<T>(string Key, T Value)
    {
        lock (this.data)
            this.data[Key] = Value;
    }
}
/// <summary>
/// Status code and body type are fixed at construction, while Body and OutputFormat can be changed
/// afterwards; each instance starts with its own empty Headers collection.
/// </summary>
internal sealed class RestResponse
{
    #region Properties

    private object body;
    public object Body
    {
        get => this.body;
        set => this.body = value;
    }

    private readonly WebHeaderCollection headers = new WebHeaderCollection();
    public WebHeaderCollection Headers => this.headers;

    private readonly HttpStatusCode statusCode;
    public HttpStatusCode StatusCode => this.statusCode;

    private readonly RestType bodyType;
    internal RestType BodyType => this.bodyType;

    private RestOutputFormat outputFormat;
    public RestOutputFormat OutputFormat
    {
        get => this.outputFormat;
        set => this.outputFormat = value;
    }

    #endregion

    /// <summary>
    /// Public form that leaves both the body type and the body null.
    /// </summary>
    public RestResponse(HttpStatusCode statusCode)
        : this(statusCode, null, null)
    {
    }

    internal RestResponse(HttpStatusCode statusCode, RestType restType, object successResult)
    {
        this.statusCode = statusCode;
        this.Body = successResult;
        this.bodyType = restType;
    }
}
