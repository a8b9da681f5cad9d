/*
 * Serves an object graph, reached through RootAsync, as a REST service under a fixed path prefix
 * that always ends in '/'. HandleRequestAsync adds the cross-domain headers and runs the security
 * delegate, then takes one of three routes: a multipart batch, a model export, or a single request
 * run through ExecuteRequestAsync. WriteResponseAsync turns each RestResponse into raw bytes, a
 * count or JSON. ApplyQuery filters, searches, sorts and pages AnnotationSet bodies.
 * WriteEntryAsync and WriteEntriesAsync call each other to write expanded properties. OnAudit
 * sends change and action events to Audit subscribers, filtered by the model's auditing flags.
 */
using Galdezo.Common;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.Rest.Annotations;
using Galdezo.Rest.Model;
using Galdezo.Rest.QueryParser;
using Galdezo.WebServer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Galdezo.Rest
{
#pragma warning disable CS1591
    /// <summary>
    /// Basecalss for rest web services
    /// </summary>
    public abstract partial class RestService : RequestHandlerAsync
    {
        /// <summary>
        /// Compared case-insensitively, so names that differ only in case count once.
        /// HandleRequestAsync reads this set on every request and joins it into a response header
        /// when CrossDomain is set.
        /// </summary>
        private readonly HashSet<string> headers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "OData-Version", "Authorization", "Content-Type", "Accept", "OData-MaxVersion"
        };
        /// <summary>
        /// Read on every request like the header set above, and joined into a response header when
        /// CrossDomain is set.
        /// </summary>
        private readonly HashSet<string> methods = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "GET", "PUT", "DELETE", "POST", "OPTIONS", "HEAD"
        };

        /// <summary>
        /// Returns the live set rather than a copy, so names a caller adds or removes show up in
        /// the headers of later responses.
        /// </summary>
        public HashSet<string> Headers {
            get {
                return this.headers;
            }
        }

        /// <summary>
        /// Returns the live set; changes show up in the joined header on the next cross-domain
        /// response.
        /// </summary>
        public HashSet<string> Methods {
            get {
                return this.methods;
            }
        }

        /// <summary>
        /// Matches only a single "bytes=start-end" range in which either number may be empty; a
        /// list of several ranges does not match and gets the full body. Group 1 holds the start
        /// and group 2 the end.
        /// </summary>
        private static readonly Regex rangeExpression = new Regex("^bytes=([0-9]*)-([0-9]*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// One static collection is added to every response that must not be cached. Batch part
        /// writers skip it because the outer batch response already carries it.
        /// </summary>
        private static readonly WebHeaderCollection noCacheHeaders = new WebHeaderCollection() {
            ["Pragma"] = "no-cache",
            ["Cache-Control"] = "no-cache",
            ["Expires"] = "-1" };

        private bool crossDomain;

        private bool privateNetworkAccess;

        private bool metadata;

        /// <summary>
        /// When true, the three cross-domain headers are added before the security check, so
        /// forbidden and error responses carry them as well.
        /// </summary>
        public bool CrossDomain {
            get {
                return crossDomain;
            }

            protected set {
                crossDomain = value;
            }
        }

        /// <summary>
        /// When true, a response header is echoed only if one particular request header holds the
        /// expected value, compared case-insensitively.
        /// </summary>
        public bool PrivateNetworkAccess {
            get {
                return privateNetworkAccess;
            }

            protected set {
                privateNetworkAccess = value;
            }
        }

        /// <summary>
        /// Controls the model export route in HandleRequestAsync; when false, that path raises a
        /// resource-not-found error.
        /// </summary>
        public bool Metadata {
            get {
                return metadata;
            }

            protected set {
                metadata = value;
            }
        }

        public sealed override bool Dynamic {
            get { return true; }
        }

        private readonly RestModel model;
        public RestModel Model {
            get {
                return model;
            }
        }

        /// <summary>
        /// Adds a trailing slash to the path, so "/api" becomes "/api/". Later code cuts RawUrl at
        /// this.path.Length - 1, which keeps the leading slash: "/api/items" becomes "/items". A
        /// null model is replaced by an empty RestModel.
        /// </summary>
        public RestService(string path, RestModel model = null) : base(!path.EndsWith("/", StringComparison.Ordinal) ? path + "/" : path)
        {
            this.model = model ?? new RestModel();
        }

        /// <summary>
        /// Called once per request, and again inside GetResourceAsync, with the caller's session. A
        /// null result becomes a bad-request error, and the model turns the object it returns into
        /// the root type that paths are parsed against.
        /// </summary>
        protected internal abstract Task<object> RootAsync(object session);

        /// <summary>
        /// Returns null by default. A nested multipart group in a batch then fails with a
        /// bad-request error, so subclasses must override this to accept such groups.
        /// </summary>
        public virtual RestTransaction StartTransaction()
        {
            return null;
        }

        /// <summary>
        /// When set, it is consulted with the service-relative path before the root is loaded, and
        /// again for each batch part through CheckBatchPartAccess. A false result denies access.
        /// </summary>
        private RequestSecurityHandler securityHandler;
        public RequestSecurityHandler SecurityHandler {
            set {
                this.securityHandler = value;
            }
        }

        /// <summary>
        /// Return true to let the request for the given service-relative path go ahead.
        /// </summary>
        public delegate bool RequestSecurityHandler(HttpContext httpContext, object session, string path);

        /// <summary>
        /// Built only by OnAudit in this code; the setters are internal, so subscribers can only
        /// read it. Opt-out serialization includes every public property.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
        public class AuditEvent
        {
            public string ID { get; internal set; }
            public object Object { get; internal set; }
            public string EntityType { get; internal set; }
            public AuditOperationType Operation { get; internal set; }
            public Exception Error { get; internal set; }
            public string Path { get; internal set; }
            public string ActionName { get; internal set; }
            public Dictionary<string, object> Data { get; internal set; }
            /// <summary>
            /// The hash code of the request's transaction, or -1 when there is none, so subscribers
            /// can group the events of one batch group.
            /// </summary>
            public int TransactionId { get; internal set; }
        }

        public enum AuditOperationType
        {
            Create,
            Update,
            Delete,
            Add,
            Remove,
            Action
        }

        public delegate bool AuditHandler(RestRequestContext context, AuditEvent auditEvent);

        public event AuditHandler Audit;

        /// <summary>
        /// Returns without raising anything when there are no subscribers, the target is null, the
        /// target's entry type or model type has auditing off, or an action whose method type turns
        /// auditing off. A null methodType makes methodType?.Audit null rather than false, so
        /// actions without a method type are still audited.
        /// </summary>
        protected virtual void OnAudit(RestRequestContext context, object target, AuditOperationType operationType, RestOperationType methodType, object data = null, Exception exception = null)
        {
            if (this.Audit == null)
                return;

            if (target == null)
                return;

            IRestEntity entity = target as IRestEntity;

            RestEntry entry = target as RestEntry;
            if (entry != null)
            {
                if (!entry.Type.Auditing)
                    return;
            }

            if (entity != null)
            {
                // Passing false to Get here contrasts with the true passed elsewhere; the check
                // only applies when a complex type comes back.
                RestComplexType complexType = this.model.Get(entity, false) as RestComplexType;
                if (complexType != null && !complexType.Auditing)
                    return;
            }

            if (operationType == AuditOperationType.Action && methodType?.Audit == false)
                return;

            Dictionary<string, object> auditData;

            // Turns the payload into the event's data. A dictionary is used as it is. A key/value
            // pair array becomes a dictionary, and ToDictionary throws on duplicate keys. Any
            // other payload type gives null data.
            if (data == null)
                auditData = null;
            else if (data is Dictionary<string, object> dic)
                auditData = dic;
            else if (data is RestEntry dataEntry)
            {
                // A RestEntry payload whose type has auditing off suppresses the whole event, not
                // just its data.
                if (!dataEntry.Type.Auditing)
                    return;

                // For updates to open types, the target's own model type is passed so its declared
                // properties can be told apart. Actions use the method type. Every other case
                // passes a null type.
                if (operationType == AuditOperationType.Update && dataEntry.Type.OpenType)
                    auditData = dataEntry.ToAuditObject(this.Model.Get(target, true) as RestComplexType);
                else if (operationType == AuditOperationType.Action && methodType != null)
                    auditData = dataEntry.ToAuditObject(methodType);
                else 
                    auditData = dataEntry.ToAuditObject((RestComplexType)null);
            }
            else if (data is KeyValuePair<string, object>[] pairs)
                auditData = pairs.ToDictionary(p => p.Key, p => p.Value);
            else
                auditData = null;

            // A null ID means the target is not an IRestEntity. The handlers' boolean result is
            // not read here.
            this.Audit?.Invoke(context, new AuditEvent() {
                ID = entity?.ID,
                Object = target,
                EntityType = target?.GetType().FullName,
                Operation = operationType,
                Path = context.Path.ToString(),
                ActionName = methodType?.Name,
                Error = exception,
                Data = auditData,
                TransactionId = context.Transaction?.GetHashCode() ?? -1
            });
        }

        /// <summary>
        /// Forwards to the full overload with no method type; for actions, that skips the
        /// per-method auditing check.
        /// </summary>
        protected virtual void OnAudit(RestRequestContext context, object target, AuditOperationType operationType, object data = null, Exception exception = null)
        {
            this.OnAudit(context, target, operationType, null, data, exception);
        }

        /// <summary>
        /// Check if the path matches this service.
        /// </summary>
        /// <param name="path">The http path to match.</param>
        public sealed override bool Match(string path)
        {
            // Compares the prefix case-insensitively. Because this.path ends in '/', a service at
            // "/api/" matches "/api/x" but not "/api" or "/apix".
            if (this.path.Length > path.Length)
                return false;

            return string.Equals(path.Substring(0, this.path.Length), this.path, StringComparison.OrdinalIgnoreCase);
        }

        public override bool SupportAuthentication {
            get {
                return base.SupportAuthentication;
            }
        }

        /// <summary>
        /// Sealed so subclasses cannot change how authentication is chosen; the call goes straight
        /// to the base handler.
        /// </summary>
        public sealed override AuthenticationSchemes AuthenticationSelector(HttpRequest httpRequest)
        {
            return base.AuthenticationSelector(httpRequest);
        }

        protected sealed override Task ShowErrorAsync(HttpStatusCode statusCode, HttpResponse response)
        {
            return base.ShowErrorAsync(statusCode, response);
        }

        /// <summary>
        /// Hook called before each top-level or batch-part request runs. EndRequest is its pair and
        /// always runs in a finally block, even when execution or writing throws.
        /// </summary>
        protected virtual void BeginRequest(RestRequestContext request)
        {
        }

        protected virtual void EndRequest(RestRequestContext request)
        {
        }

        /// <summary>
        /// Yields lazily and drops entities whose model entry is not of entityType. When the
        /// runtime type is a derived type, its type annotation is set so the output names the
        /// concrete type.
        /// </summary>
        private IEnumerable<RestMappedEntry> MapEntities(RestEntityType entityType, IEnumerable<IRestEntity> entities)
        {
            foreach (IRestEntity e in entities)
            {
                RestMappedEntry entry = (this.Model.Get(e, true) as RestComplexType).ToEntry(e);

                if (entry.IsOf(entityType))
                {
                    if (entry.Type != entityType)
                        entry.Set(entry.Type.TypeAnnotation);

                    yield return entry;
                }
            }
        }

        /// <summary>
        /// Returns null for a null entity. Unlike MapEntities, it does not check IsOf; it only adds
        /// the type annotation when the actual type differs.
        /// </summary>
        private RestMappedEntry MapEntity(RestEntityType entityType, IRestEntity entity)
        {
            if (entity == null)
                return null;

            RestMappedEntry entry = (this.Model.Get(entity, true) as RestComplexType).ToEntry(entity);
            if (entry.Type != entityType)
                entry.Set(entry.Type.TypeAnnotation);

            return entry;
        }

        /// <summary>
        /// Same mapping as MapEntity for any object whose model type is complex; null input gives
        /// null.
        /// </summary>
        private RestMappedEntry MapObject(RestComplexType type, object target)
        {
            if (target == null)
                return null;

            RestMappedEntry entry = (this.Model.Get(target, true) as RestComplexType).ToEntry(target);
            if (entry.Type != type)
                entry.Set(entry.Type.TypeAnnotation);

            return entry;
        }

        /// <summary>
        /// Joins keys with '&amp;' and writes a key with a null value on its own: {a=1, b=null}
        /// gives "a=1&amp;b". NameValueCollection returns a key's several values joined by commas.
        /// This method does no URL encoding.
        /// </summary>
        private string BuildQueryString(NameValueCollection query)
        {
            StringBuilder sb = new StringBuilder();
            int index = 0;

            foreach (string k in query)
            {
                if (index++ > 0)
                    sb.Append('&');

                string value = query[k];

                if (value == null)
                    sb.AppendFormat("{0}", k);
                else
                    sb.AppendFormat("{0}={1}", k, value);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Null items are passed on as null so positions in the sequence are kept. Non-null items
        /// of another type are dropped, and derived types get their type annotation.
        /// </summary>
        private IEnumerable<RestMappedEntry> MapItems(RestComplexType entityType, IEnumerable target)
        {
            foreach (object o in target)
            {
                if (o == null)
                {
                    yield return null;
                    continue;
                }

                RestMappedEntry entry = (this.Model.Get(o, true) as RestComplexType).ToEntry(o);
                if (entry.IsOf(entityType))
                {
                    if (entry.Type != entityType)
                        entry.Set(entry.Type.TypeAnnotation);

                    yield return entry;
                }
            }
        }

        /// <summary>
        /// Throws UnauthorizedAccessException. That is not a RestException, so the batch loop
        /// reports the part with status 500.
        /// </summary>
        private void CheckBatchPartAccess(HttpContext httpContext, string requestPath)
        {
            if (this.securityHandler != null && !this.securityHandler(httpContext, httpContext.Session, requestPath))
                throw new UnauthorizedAccessException();
        }

        /// <summary>
        /// Runs the operation with the context's own method and parsed path; GetResourceAsync and
        /// all request routes go through here.
        /// </summary>
        private Task<RestResponse> ExecuteRequestAsync(HttpRestRequestContext context, object target, RestType targetType = null)
        {
            return this.ExecuteOperationAsync(context, context.Method, context.Path, target, targetType);
        }

        /// <summary>
        /// In-place Hoare-style quicksort over values[left..right]. ApplyQuery passes its page
        /// window as from and to and reads only values[from..to) afterwards. When the window lies
        /// wholly on one side of the partition, the bounds are narrowed. The smaller side is
        /// handled by recursion and the larger by the outer loop, which keeps the recursion depth
        /// down.
        /// </summary>
        internal static void PartitionSort<T>(ref T[] values, int left, int right, int from, int to, IComparer<T> comparer)
        {
            do
            {
                int i = left;
                int j = right;
                // Picks the middle element as pivot; adding half the distance avoids the overflow
                // that (i + j) / 2 could hit.
                T pivot = values[i + ((j - i) >> 1)];

                do
                {
                    // Scans inward past elements already on the correct side of the pivot; the
                    // length and zero checks stop the scans at the array ends.
                    while (i < values.Length && comparer.Compare(pivot, values[i]) > 0)
                        i++;

                    while (j >= 0 && comparer.Compare(pivot, values[j]) < 0)
                        j--;

                    if (i > j)
                        break;

                    if (i < j)
                    {
                        T temp = values[i];
                        values[i] = values[j];
                        values[j] = temp;
                    }

                    i++;
                    j--;
                } while (i <= j);

                // Narrows the range toward the requested window. Example: after partitioning 0..99
                // with i = 41 and j = 40, a window starting at 60 moves left to 42.
                if (from >= i)
                    left = i + 1;
                else if (to <= j)
                    right = j - 1;

                // Recurses into whichever side is shorter and keeps looping over the other.
                if (j - left <= right - i)
                {
                    if (left < j)
                        PartitionSort(ref values, left, j, from, to, comparer);

                    left = i;
                }
                else
                {
                    if (i < right)
                        PartitionSort(ref values, i, right, from, to, comparer);

                    right = j;
                }
            } while (left < right);
        }

        /// <summary>
        /// Applies $count, $top, $skip, $skiptoken, $orderby, $filter and $search to an
        /// AnnotationSet body. It caps each page at 2000 entries, sets Depth to the total that
        /// matched, and adds a nextLink when more remain. Callers must pass a body that is an
        /// AnnotationSet.
        /// </summary>
        private AnnotationSet ApplyQuery(HttpRestRequestContext context, RestResponse result, RestQuery parameters)
        {

            AnnotationSet resultSet = result.Body as AnnotationSet;

            // IsEnabled is set at the end of this method, so a set already paged is not filtered
            // again; only the count annotation is added, from the stored total.
            if (resultSet.IsEnabled)
            {
                if (parameters.ParseCount())
                {
                    resultSet.Add(new RestIntAnnotation("count", resultSet.Depth));
                }

                return resultSet;
            }

            // Upper bound on entries per response. Each nextLink moves $skiptoken on by this
            // amount.
            int iqPageSize = 2000;

            // A missing $top means no limit, a missing $skip means 0, and a missing or non-numeric
            // $skiptoken means 0.
            int top = parameters.ParseTop() ?? int.MaxValue;
            int skip = parameters.ParseSkip() ?? 0;
            if (!int.TryParse(parameters.ParseSkipToken(), out int skipToken))
                skipToken = 0;

            RestEntrySorter sorter = new RestEntrySorter(parameters.ParseOrderBy());
            RestEntryFilter filter = new RestEntryFilter(parameters.ParseFilter());
            RestEntrySearch search = new RestEntrySearch(parameters.ParseSearch());

            // Example: skip 10, skiptoken 2000, top 5000 give startIndex 2010 and take min(3000,
            // 2000) = 2000.
            int startIndex = skip + skipToken;

            int take = Math.Min(top - skipToken, iqPageSize);

            if (startIndex < 0)
                startIndex = 0;

            if (take < 0)
                take = 0;

            bool count = parameters.ParseCount();

            int counter = 0;

            List<RestEntry> entries;
            // Sorting needs every matching entry, so all of them are collected into an array that
            // starts at 1024 slots and doubles when full.
            if (sorter.Enabled)
            {
                IComparer<RestEntry> cmp = sorter.Comparer;
                RestEntry[] values = new RestEntry[1024];
                foreach (RestEntry entry in resultSet.Entries)
                {
                    if (!filter.Match(entry, RestFilterFlags.Default))
                        continue;

                    if (!search.Match(entry))
                        continue;

                    if (counter == values.Length)
                        Array.Resize(ref values, values.Length * 2);

                    values[counter++] = entry;
                }

                // Example: 50 matches, startIndex 40 and take 2000 give length 10. A startIndex
                // past the last match gives 0 or less and an empty page.
                int length = Math.Min(take, counter - startIndex);

                if (length <= 0)
                {
                    entries = new List<RestEntry>(0);
                }
                else
                {
                    // The exclusive end startIndex + length is passed as to, and only that slice
                    // is copied out.
                    PartitionSort<RestEntry>(ref values, 0, counter - 1, startIndex, startIndex + length, cmp);

                    entries = new List<RestEntry>(length);
                    for (int i = startIndex; i < startIndex + length; i++)
                    {
                        entries.Add(values[i]);
                    }
                }
            }
            else
            {
                // Without sorting, entries are streamed: only those whose position among the
                // matches falls in [startIndex, startIndex + take) are kept, but every match is
                // counted.
                entries = new List<RestEntry>(take);

                foreach (RestEntry entry in resultSet.Entries)
                {
                    if (!filter.Match(entry, RestFilterFlags.Default))
                        continue;

                    if (!search.Match(entry))
                        continue;

                    if (counter >= startIndex && (take + startIndex) > counter)
                        entries.Add(entry);

                    counter++;
                }
            }

            // Depth holds the full filtered total rather than the page size, so the count
            // annotation and the count output report all matches.
            resultSet.Depth = counter;
            resultSet.Entries = entries;

            if (count)
                resultSet.Add(new RestIntAnnotation("count", resultSet.Depth));

            // Example with no $top and 5000 matches: the first page is 0..1999 with
            // $skiptoken=2000, the next is 2000..3999 with $skiptoken=4000, and the third is
            // 4000..4999 with no nextLink because 5000 is not greater than 6000.
            if (counter > (startIndex + take))
            {
                if (top == int.MaxValue || (skip + top) > (startIndex + take)) // has more
                {
                    // Drops the leading '/' of the parsed path because this.path already ends in
                    // '/'. The query is copied so the request's own collection is left untouched,
                    // and only $skiptoken is replaced.
                    string subpath = context.Path.ToString().Substring(1);
                    NameValueCollection updated = new NameValueCollection(context.Query);
                    updated["$skiptoken"] = (skipToken + iqPageSize).ToString();
                    resultSet.Add(new RestStringAnnotation("nextLink", this.path + subpath + "?" + this.BuildQueryString(updated)));
                }
            }

            resultSet.IsEnabled = true;

            return resultSet;

        }

        /// <summary>
        /// Headers and status from the result are copied first. The body then takes one route: no
        /// content (204), a Stream copied as it is, raw output (a simple value or an entity's
        /// stream provider), a count, or JSON. Batch parts pass a ResponseStreamTarget, which is
        /// why the no-cache headers are skipped for them.
        /// </summary>
        private async Task WriteResponseAsync(HttpRestRequestContext context, RestResponse result, string options, ResponseTarget writer)
        {
            object target = result.Body;
            RestType targetType = result.BodyType;

            writer.Headers.Add(result.Headers);

            writer.StatusCode = result.StatusCode;

            // Status NoContent, or a body with neither value nor type, gives 204 with no body.
            if (result.StatusCode == HttpStatusCode.NoContent || (targetType == null && target == null))
            {
                if (!(writer is ResponseStreamTarget))
                    writer.Headers.Add(noCacheHeaders);

                writer.StatusCode = HttpStatusCode.NoContent;
                return;
            }

            // A Stream body is copied unchanged. The writer's output stream is disposed
            // afterwards, but the source stream is not disposed here.
            if (target is Stream stream)
            {
                if (!(writer is ResponseStreamTarget))
                    writer.Headers.Add(noCacheHeaders);

                using (Stream destination = writer.OutputStream)
                    await stream.CopyToAsync(destination).ConfigureAwait(false);

                return;
            }

            if (result.OutputFormat == RestOutputFormat.Raw)
            {
                if (targetType == null)
                {
                    if (!(writer is ResponseStreamTarget))
                        writer.Headers.Add(noCacheHeaders);

                    writer.StatusCode = HttpStatusCode.NoContent;
                    return;
                }

                if (targetType.Type == RestValueType.Simple)
                {
                    if (!(writer is ResponseStreamTarget))
                        writer.Headers.Add(noCacheHeaders);

                    if (target != null)
                    {
                        // A simple raw value is sent as its ToString text encoded as UTF-8.
                        byte[] data = Encoding.UTF8.GetBytes(target.ToString());

                        using (Stream destination = writer.OutputStream)
                            await destination.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
                    }
                    else
                        writer.StatusCode = HttpStatusCode.NoContent;
                }
                else if (targetType.Type == RestValueType.Entity)
                {
                    object resource = (target as RestEntry).Resource;

                    // Raw output of an entity needs its resource to be an IRestStreamProvider;
                    // otherwise the request is rejected.
                    if (!(resource is IRestStreamProvider provider))
                        throw new RestBadRequestException(StringTable.Get("", 63397));

                    if (!(writer is ResponseStreamTarget) && provider.PreventCaching)
                        writer.Headers.Add(noCacheHeaders);

                    // Last-Modified is written in RFC 1123 form. Both dates are parsed from text,
                    // so they compare at whole-second precision, and an exact match gives 304. Any
                    // exception here skips the check, and the full body is sent.
                    try
                    {
                        string val = provider.LastModified.ToString("r");

                        writer.Headers["Last-Modified"] = val;

                        string modify = context.Headers["If-Modified-Since"];

                        if (modify != null && DateTime.TryParse(val, out DateTime lastModified)
                            && DateTime.TryParse(modify, out DateTime modifiedSince) && lastModified.CompareTo(modifiedSince) == 0)
                        {
                            writer.StatusCode = HttpStatusCode.NotModified;
                            return;
                        }
                    }
                    catch { }

                    // A filename query parameter overrides the provider's name. The content type
                    // comes from the provider, then from the file extension, and finally falls
                    // back to application/octet-stream.
                    string fileName = context.Query["filename"] ?? provider.FileName;

                    writer.ContentType = provider.ContentType ?? (!string.IsNullOrEmpty(fileName) ? MimeTypes.GetMime(fileName).Type : "application/octet-stream");

                    // Content-Disposition is only set for GET and HEAD; IsInline decides between
                    // inline and attachment.
                    if (context.Method == RestMethodType.GET || context.Method == RestMethodType.HEAD)
                        writer.Headers["Content-Disposition"] = (provider.IsInline(context) ? "inline" : "attachment") + (fileName != null ? "; filename=\"" + fileName + "\"" : "");

                    Stream content;
                    // The async provider interface is used when present; otherwise GetStream runs
                    // synchronously.
                    if (provider is IRestStreamProviderAsync asyncProvider)
                        content = await asyncProvider.GetStreamAsync(context).ConfigureAwait(false);
                    else
                        content = provider.GetStream(context);

                    // A negative length means the size is unknown, so no Content-Length is set.
                    long length = provider.Length;
                    if (length >= 0)
                        writer.ContentLength = length;

                    writer.AllowCompression = provider.AllowCompression;

                    // A null stream or Stream.Null gives 204 after the headers above have been
                    // set.
                    if (content == null || content == Stream.Null)
                    {
                        writer.StatusCode = HttpStatusCode.NoContent;
                        return;
                    }
                    else if (content.CanSeek && provider.Length != -1)
                    {
                        // Range requests are only honoured for seekable streams whose length is
                        // known.
                        string range = context.Headers.Get("Range");
                        if (range != null)
                        {
                            bool wrongMatch = false;

                            // If-Range must equal Last-Modified at second precision. A different
                            // date or a parse failure sends the full body with Accept-Ranges
                            // instead of a part.
                            try
                            {
                                string cachedVal = provider.LastModified.ToString("r");

                                string modify = context.Headers["If-Range"];
                                if (modify != null)
                                {
                                    DateTime res = DateTime.Parse(cachedVal);
                                    if (res.CompareTo(DateTime.Parse(modify)) != 0)
                                        wrongMatch = true;
                                }
                            }
                            catch (Exception)
                            {
                                wrongMatch = true;
                            }

                            Match m = RestService.rangeExpression.Match(range);
                            if (!wrongMatch && m.Success && m.Groups.Count == 3)
                            {
                                // Examples with length 1000: "bytes=0-99" gives 0..99,
                                // "bytes=100-" gives 100..999, the suffix "bytes=-200" gives
                                // 800..999, and "bytes=-" gives 0..999. Digits too large for a
                                // long throw OverflowException, which reaches the error handler in
                                // HandleRequestAsync.
                                long startAt = m.Groups[1].Length == 0 ? 0 : long.Parse(m.Groups[1].Value);
                                long endAt = m.Groups[2].Length == 0 ? (provider.Length - 1) : long.Parse(m.Groups[2].Value);

                                if (m.Groups[1].Length == 0 && m.Groups[2].Length != 0)
                                {
                                    startAt = Math.Max(0, provider.Length - endAt);
                                    endAt = provider.Length - 1;
                                }

                                if (endAt < startAt || startAt >= provider.Length || endAt >= provider.Length)
                                {
                                    writer.Headers.Add("Content-Range: bytes */" + provider.Length);
                                    writer.StatusCode = HttpStatusCode.RequestedRangeNotSatisfiable;
                                    return;
                                }

                                // Example: 100..199 gives rangeLength 100 and "Content-Range:
                                // bytes 100-199/1000".
                                long rangeLength = (endAt - startAt) + 1;

                                writer.StatusCode = HttpStatusCode.PartialContent;
                                writer.Headers.Add(string.Format("Content-Range: bytes {0}-{1}/{2}", startAt, endAt, provider.Length));
                                writer.ContentLength = rangeLength;

                                // For HEAD, only the 206 headers are sent.
                                if (context.Method != RestMethodType.GET)
                                    return;

                                using (Stream inp = content)
                                {
                                    // Seeks to the start and copies exactly rangeLength bytes.
                                    if (startAt != 0)
                                        content.Seek(startAt, SeekOrigin.Begin);

                                    await inp.CopyChunkToAsync(writer.OutputStream, rangeLength).ConfigureAwait(false);
                                }

                                return;
                            }
                            else if (wrongMatch)
                            {
                                writer.Headers.Add("Accept-Ranges: bytes");
                            }
                        }
                        else
                        {
                            writer.Headers.Add("Accept-Ranges: bytes");
                        }
                    }

                    // Full body with 200. The input stream is disposed after the copy; the
                    // writer's output stream is not disposed in this branch.
                    writer.StatusCode = HttpStatusCode.OK;

                    using (Stream inp = content)
                        await content.CopyToAsync(writer.OutputStream).ConfigureAwait(false);

                }
                else
                    throw new RestBadRequestException(StringTable.Get("", 63397));
            }
            else if (result.OutputFormat == RestOutputFormat.Count)
            {
                // Count output needs a typed enumerable body and writes only the number as UTF-8
                // text.
                if (!(writer is ResponseStreamTarget))
                    writer.Headers.Add(noCacheHeaders);

                if (targetType == null || !(result.Body is IEnumerable))
                    throw new RestBadRequestException(StringTable.Get("", 63373));

                RestQueryParser parser = new RestQueryParser(targetType as RestComplexType, options);

                int counter = 0;

                // For an AnnotationSet, ApplyQuery's Depth gives the filtered total regardless of
                // paging; other collections use Count or are enumerated once.
                if (result.Body is AnnotationSet)
                    counter = this.ApplyQuery(context, result, parser).Depth;
                else if (result.Body is ICollection collection)
                    counter = collection.Count;
                else if (result.Body is IEnumerable enumerable)
                {
                    foreach (object o in enumerable)
                        counter++;
                }

                byte[] data = Encoding.UTF8.GetBytes(counter.ToString());

                await writer.OutputStream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
            }
            else
            {
                if (!(writer is ResponseStreamTarget))
                    writer.Headers.Add(noCacheHeaders);

                writer.ContentType = "application/json";

                Stream outputStream = writer.OutputStream;
                // Simple values, untyped values and nulls are written as a single JSON value
                // without parsing the query.
                if (targetType == null || targetType.Type == RestValueType.Simple || target == null)
                {
                    RestMessageWriter mw = new RestMessageWriter(outputStream);
                    await mw.WriteValueAsync(target).ConfigureAwait(false);
                    return;
                }

                // Options is request.Url.Query for top-level requests and the part's query after
                // '?' for batch parts; $select and $expand come from it.
                RestQueryParser parameters = new RestQueryParser(targetType as RestComplexType, options);

                RestEntrySelector selector = new RestEntrySelector(parameters.ParseSelectAndExpand());

                if (result.Body is AnnotationSet)
                {
                    AnnotationSet set = this.ApplyQuery(context, result, parameters);
                    IEnumerator<RestEntry> enumerator = set.Entries.GetEnumerator();

                    // The first entry is read before the annotations are written. The first and
                    // all later entries are written as RestMappedEntry, so a non-mapped entry
                    // reaches WriteEntryAsync as null.
                    RestEntry lastEntry = enumerator.MoveNext() ? enumerator.Current : null;

                    RestMessageWriter mw = new RestMessageWriter(outputStream);

                    AnnotationWriter sw = mw.CreateWriter();

                    using (outputStream)
                    {
                        await sw.WriteAnnotations(set).ConfigureAwait(false);

                        if (lastEntry != null)
                        {
                            await this.WriteEntryAsync(context, lastEntry as RestMappedEntry, sw, selector).ConfigureAwait(false);

                            while (enumerator.MoveNext())
                                await this.WriteEntryAsync(context, enumerator.Current as RestMappedEntry, sw, selector).ConfigureAwait(false);
                        }

                        await sw.WriteEndAsync().ConfigureAwait(false);
                    }
                }
                else
                {
                    RestMessageWriter mw = new RestMessageWriter(outputStream);
                    AnnotationWriter ew = mw.CreateWriter();

                    // A single entry is written through the same path as list items, with the same
                    // selector.
                    using (outputStream)
                        await this.WriteEntryAsync(context, target as RestMappedEntry, ew, selector).ConfigureAwait(false);
                }
            }

        }

        /// <summary>
        /// Writes one entry. The writeProperty callback handles each property: expanded properties
        /// run a nested query through WriteEntriesAsync, and at full metadata level collection
        /// properties get annotations named property name plus a separator plus annotation name.
        /// Exceptions in that annotation step are swallowed, so the entry is still written.
        /// </summary>
        private async Task WriteEntryAsync(HttpRestRequestContext context, RestMappedEntry entry, AnnotationWriter writer, RestEntrySelector selector)
        {
            Func<RestMappedEntry, RestProperty, RestEntrySelector, Task> writeProperty = async (propertyEntry, property, propertySelector) =>
            {
                if (propertySelector?.Expand ?? false)
                {
                    await this.WriteEntriesAsync(context, propertyEntry, writer, propertySelector, property).ConfigureAwait(false);
                }
                else if (context.Metadata == ODataMetadataLevel.Full)
                {
                    try
                    {
                        if ((property.Type is RestEntityCollectionType || property.Type is RestEntitySetType) && property.Value is IRestReadOnlyEntityCollection collection)
                        {
                            foreach (IRestAnnotation annotation in collection.GetAnnotations(context, (property.Type as RestCollectionType).ItemType.NativeType))
                                await writer.WriteKeyValueAsync(property.Name + StringTable.Get("", 58726) + annotation.Name, annotation.Value).ConfigureAwait(false);
                        }
                    }
                    catch
                    {
                    }
                }
            };

            // The entity's own annotations are attached before writing starts so they appear with
            // the entry.
            IRestEntity entity = entry.Resource as IRestEntity;
            if (entity != null)
                entry.Set(entity.GetAnnotations(context));

            await writer.WriteStartAsync(entry, selector, RestPropertyAccessFlags.Read, writeProperty, context.MarkdownOutput).ConfigureAwait(false);

            await writer.WriteEndAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Runs a nested GET for the selector's path with the entry's resource as root. A set
        /// result is paged by the selector's query and written under the property name. A single
        /// entry is written as a named object, and anything else as a null value.
        /// </summary>
        private async Task WriteEntriesAsync(HttpRestRequestContext context, RestMappedEntry entry, AnnotationWriter writer, RestEntrySelector selector, RestProperty property)
        {
            RestResponse result = await this.ExecuteOperationAsync(context, RestMethodType.GET, selector.Path, entry.Resource, null).ConfigureAwait(false);

            if (result.Body is AnnotationSet)
            {
                AnnotationSet set = this.ApplyQuery(context, result, selector.Query);

                await writer.WriteNamedAnnotations(property.Name, set).ConfigureAwait(false);

                foreach (RestEntry item in set.Entries)
                    await this.WriteEntryAsync(context, item as RestMappedEntry, writer, selector).ConfigureAwait(false);

                await writer.WriteEndAsync().ConfigureAwait(false);

                await writer.WriteEndAsync().ConfigureAwait(false);
            }
            else
            {
                if (result.Body is RestEntry)
                {
                    await writer.WriteStartAsync(property.Name).ConfigureAwait(false);
                    await this.WriteEntryAsync(context, result.Body as RestMappedEntry, writer, selector).ConfigureAwait(false);

                    await writer.WriteEndAsync().ConfigureAwait(false);
                }
                else
                    await writer.WriteKeyValueAsync(property.Name, null).ConfigureAwait(false);
            }

        }

        /// <summary>
        /// Paths starting with '$' are resolved from the request's RequestContext, which batch
        /// parts use to refer to earlier results. Other paths are fetched through GetResourceAsync.
        /// Either way, a missing value or one that is not a T is a bad request.
        /// </summary>
        internal async Task<T> GetEntityAsync<T>(HttpRestRequestContext context, string path) where T : class, IRestEntity
        {
            if (path.Length > 0 && path[0] == '$')
            {
                RequestContext state = context.State;
                if (state == null)
                    throw new RestBadRequestException(StringTable.Get("", 59184));

                object value = state.ResolveSegment(path, out path);
                if (value == null)
                    throw new RestBadRequestException(StringTable.Get("", 58580));

                if (!(value is T))
                    throw new RestBadRequestException(StringTable.Get("", 58260));

                return value as T;
            }

            RestEntry entry = (await this.GetResourceAsync(context, path).ConfigureAwait(false)).Body as RestEntry;
            if (entry == null)
                throw new RestBadRequestException(StringTable.Get("", 58580));

            if (!(entry.Resource is T))
                throw new RestBadRequestException(StringTable.Get("", 58260));

            return entry.Resource as T;
        }

        /// <summary>
        /// Takes an absolute path under this service. StartsWith(string) here uses the current
        /// culture, unlike Match. Paths carrying a query are rejected. The service prefix is cut
        /// off keeping the leading '/', and the path is parsed against a fresh root in a context
        /// derived from the caller's.
        /// </summary>
        internal async Task<RestResponse> GetResourceAsync(HttpRestRequestContext context, string path)
        {
            if (!path.StartsWith(this.path))
                throw new RestBadRequestException(StringTable.Get("", 58920));

            if (path.IndexOf('?') != -1)
                throw new RestBadRequestException(StringTable.Get("", 58920));

            path = path.Substring(this.path.Length - 1);

            object root = await this.RootAsync(context.Session).ConfigureAwait(false);
            if (root == null)
                throw new RestBadRequestException(StringTable.Get("", 58650));

            RestComplexType rootType = this.model.Get(root, true) as RestComplexType;

            using (HttpRestRequestContext resourceContext = new HttpRestRequestContext(context, RestPath.Parse(rootType, path, RestPathOption.None)))
                return await this.ExecuteRequestAsync(resourceContext, root, rootType).ConfigureAwait(false);
        }

        /// <summary>
        /// Order matters: the cross-domain headers, then the security check, then the bare method
        /// reply, then root lookup, then routing. Any exception is turned into an error body, and
        /// the response is always closed at the end.
        /// </summary>
        protected sealed override async Task HandleRequestAsync(HttpContext httpContext)
        {
            HttpRequest request = httpContext.Request;
            HttpResponse response = httpContext.Response;

            try
            {
                if (this.CrossDomain)
                {
                    response.AddHeader(StringTable.Get("", 62607), StringTable.Get("", 59924));
                    response.AddHeader(StringTable.Get("", 58977), string.Join(StringTable.Get("", 62730), this.Methods));
                    response.AddHeader(StringTable.Get("", 62276), string.Join(StringTable.Get("", 62730), this.Headers));
                }

                if (this.PrivateNetworkAccess && string.Equals(httpContext.Request.Headers[StringTable.Get("", 63702)], StringTable.Get("", 59062), StringComparison.OrdinalIgnoreCase))
                    httpContext.Response.Headers[StringTable.Get("", 62484)] = StringTable.Get("", 59062);

                // Cuts the prefix by length, so it works for any casing that Match accepted.
                // Example: "/api/items(1)?x=1" under "/api/" gives "/items(1)".
                string requestPath = request.RawUrl.Substring(this.path.Length - 1);
                int index = requestPath.IndexOf('?');
                if (index != -1)
                    requestPath = requestPath.Substring(0, index);

                // Denied requests get 403 before the root is loaded.
                if (this.securityHandler != null && !this.securityHandler(httpContext, httpContext.Session, requestPath))
                {
                    response.StatusCode = HttpStatusCode.Forbidden;
                    return;
                }

                // One method, named by a string-table entry, is answered with 200 and no body once
                // the cross-domain headers and the security check are done.
                if (request.Method.Equals(StringTable.Get("", 57611), StringComparison.OrdinalIgnoreCase))
                {
                    response.StatusCode = HttpStatusCode.OK;
                    return;
                }

                object root = await this.RootAsync(httpContext.Session).ConfigureAwait(false);
                if (root == null)
                    throw new RestBadRequestException(StringTable.Get("", 63377));

                RestComplexType rootType = this.model.Get(root, true) as RestComplexType;

                // This path handles a multipart batch. It needs a content-type header whose media
                // type matches and whose boundary is not empty; otherwise the request is rejected.
                if (string.Equals(requestPath, StringTable.Get("", 58231)))
                {
                    WrappedValue session = new WrappedValue(httpContext.Session);

                    string contentTypeHeader = request.Headers[StringTable.Get("", 58288)];
                    if (contentTypeHeader == null)
                        throw new RestBadRequestException(StringTable.Get("", 62158));

                    ContentType contentType = new ContentType(contentTypeHeader);
                    if (!string.Equals(contentType.MediaType, StringTable.Get("", 63074)))
                        throw new RestBadRequestException(StringTable.Get("", 63366));

                    if (string.IsNullOrEmpty(contentType.Boundary))
                        throw new RestBadRequestException(StringTable.Get("", 62367));

                    MultipartDecoder decoder = new MultipartDecoder(contentType.Boundary, request.InputStream);

                    // The response reuses the request's boundary and is marked 202 and not
                    // cacheable before any part runs.
                    response.StatusCode = HttpStatusCode.Accepted;
                    response.ContentType = StringTable.Get("", 63105) + contentType.Boundary;
                    response.Headers.Add(noCacheHeaders);

                    using (Stream output = response.OutputStream)
                    {
                        MultipartEncoder encoder = new MultipartEncoder(contentType.Boundary, output);

                        while (await decoder.NextAsync().ConfigureAwait(false))
                        {
                            contentType = new ContentType(decoder.ContentType);

                            // Each part has its own try block, so a failing part becomes an error
                            // part and the loop moves on to the next one.
                            try
                            {
                                if (string.Equals(contentType.MediaType, StringTable.Get("", 63074)))
                                {
                                    if (string.IsNullOrEmpty(contentType.Boundary))
                                        throw new RestBadRequestException(StringTable.Get("", 62367));

                                    MultipartDecoder changeDecoder = new MultipartDecoder(contentType.Boundary, decoder);

                                    // Nested responses are buffered, so nothing reaches the client
                                    // until the transaction commits. If any nested part throws,
                                    // the transaction is disposed without Commit, the buffer is
                                    // dropped, and one error part is written for the whole group.
                                    using (MemoryStream buffer = new MemoryStream())
                                    {
                                        MultipartEncoder changeEncoder = new MultipartEncoder(contentType.Boundary, buffer, false);

                                        using (RestTransaction transaction = this.StartTransaction())
                                        {
                                            if (transaction == null)
                                                throw new RestBadRequestException(StringTable.Get("", 62662));

                                            // All nested parts share this state, which holds the
                                            // session, the transaction and the Items used for '$'
                                            // references.
                                            RequestContext state = new RequestContext(session, transaction);

                                            while (await changeDecoder.NextAsync().ConfigureAwait(false))
                                            {
                                                contentType = new ContentType(changeDecoder.ContentType);
                                                if (!string.Equals(contentType.MediaType, StringTable.Get("", 59726)))
                                                    throw new RestBadRequestException(StringTable.Get("", 60178));

                                                HttpRequestStream partRequest = HttpRequestStream.Parse(changeDecoder, request.IsSecureConnection);
                                                // A content ID is only read for one part method, and
                                                // it is stored only when the part returns Created
                                                // with a numeric ID.
                                                string contentId = partRequest.Method == StringTable.Get("", 63671) ? changeDecoder.Headers[StringTable.Get("", 59800)] : null;

                                                object partRoot = root;
                                                RestComplexType partRootType = rootType;

                                                requestPath = partRequest.RawUrl;
                                                string query = string.Empty;
                                                index = requestPath.IndexOf('?');
                                                if (index != -1)
                                                {
                                                    query = requestPath.Substring(index + 1);
                                                    requestPath = requestPath.Substring(0, index);
                                                }

                                                // A '$' path is checked as it is, then resolved to
                                                // an earlier result, which becomes the root for the
                                                // rest of the path. Other paths have the service
                                                // prefix removed before the check.
                                                if (requestPath.Length > 0 && requestPath[0] == '$')
                                                {
                                                    this.CheckBatchPartAccess(httpContext, requestPath);
                                                    partRoot = state.ResolveSegment(requestPath, out requestPath);
                                                    partRootType = this.model.Get(partRoot, true) as RestComplexType;
                                                }
                                                else
                                                {
                                                    requestPath = requestPath.Substring(this.path.Length - 1);
                                                    this.CheckBatchPartAccess(httpContext, requestPath);
                                                }

                                                using (HttpRestRequestContext context = new HttpRestRequestContext(this, state, partRequest, RestPath.Parse(partRootType, requestPath, RestPathOption.Batch)))
                                                {
                                                    this.BeginRequest(context);
                                                    try
                                                    {
                                                        RestResponse result = await this.ExecuteRequestAsync(context, partRoot, partRootType).ConfigureAwait(false);

                                                        // Stores the entry's resource, or the raw body,
                                                        // under a table prefix plus the ID, so later parts
                                                        // can reach it through ResolveSegment.
                                                        if (result.StatusCode == HttpStatusCode.Created && !string.IsNullOrWhiteSpace(contentId) && int.TryParse(contentId, out int id))
                                                            state.Items[StringTable.Get("", 60710) + id.ToString()] = result.Body is RestEntry ? (result.Body as RestEntry).Resource : result.Body;

                                                        changeEncoder.Headers.Add(StringTable.Get("", 58288), StringTable.Get("", 59726));
                                                        changeEncoder.Headers.Add(StringTable.Get("", 59790), StringTable.Get("", 60621));

                                                        ResponseStreamTarget target = new ResponseStreamTarget(new HttpResponseStream(changeEncoder));
                                                        await this.WriteResponseAsync(context, result, query, target).ConfigureAwait(false);
                                                        await target.CompleteAsync().ConfigureAwait(false);
                                                    }
                                                    catch (Exception exception)
                                                    {
                                                        LogManager.Write(LogLevel.Error, StringTable.Get("", 57775), exception);
                                                        throw;
                                                    }
                                                    finally
                                                    {
                                                        this.EndRequest(context);
                                                    }
                                                }

                                                await changeEncoder.NextAsync().ConfigureAwait(false);
                                            }

                                            // Commit runs only after every nested part has
                                            // succeeded.
                                            transaction.Commit();
                                        }

                                        encoder.Headers.Add(StringTable.Get("", 58288), StringTable.Get("", 63105) + changeEncoder.Boundry);
                                        encoder.Headers.Add(StringTable.Get("", 59790), StringTable.Get("", 60621));

                                        // The nested encoder is closed before the buffer is
                                        // rewound, so its closing delimiter is included when it is
                                        // copied into the outer part.
                                        await changeEncoder.CloseAsync().ConfigureAwait(false);

                                        buffer.Position = 0;
                                        await buffer.CopyToAsync(encoder).ConfigureAwait(false);
                                    }
                                }
                                else if (string.Equals(contentType.MediaType, StringTable.Get("", 59726)))
                                {
                                    HttpRequestStream partRequest = HttpRequestStream.Parse(decoder, request.IsSecureConnection);

                                    // Single parts always have the service prefix removed and run
                                    // against the main root with the plain session, not a
                                    // RequestContext, so '$' references are not resolved here.
                                    requestPath = partRequest.RawUrl.Substring(this.path.Length - 1);
                                    string query = string.Empty;
                                    index = requestPath.IndexOf('?');
                                    if (index != -1)
                                    {
                                        query = requestPath.Substring(index + 1);
                                        requestPath = requestPath.Substring(0, index);
                                    }

                                    this.CheckBatchPartAccess(httpContext, requestPath);

                                    using (HttpRestRequestContext context = new HttpRestRequestContext(this, session, partRequest, RestPath.Parse(rootType, requestPath, RestPathOption.Batch)))
                                    {
                                        this.BeginRequest(context);
                                        try
                                        {
                                            RestResponse result = await this.ExecuteRequestAsync(context, root, rootType).ConfigureAwait(false);

                                            encoder.Headers.Add(StringTable.Get("", 58288), StringTable.Get("", 59726));
                                            encoder.Headers.Add(StringTable.Get("", 59790), StringTable.Get("", 60621));

                                            ResponseStreamTarget target = new ResponseStreamTarget(new HttpResponseStream(encoder));
                                            await this.WriteResponseAsync(context, result, query, target).ConfigureAwait(false);
                                            await target.CompleteAsync().ConfigureAwait(false);
                                        }
                                        catch (Exception exception)
                                        {
                                            LogManager.Write(LogLevel.Error, StringTable.Get("", 57775), exception);
                                            throw;
                                        }
                                        finally
                                        {
                                            this.EndRequest(context);
                                        }
                                    }
                                }
                                else
                                    throw new RestBadRequestException(StringTable.Get("", 60178));
                            }
                            catch (Exception partError)
                            {
                                encoder.Headers.Add(StringTable.Get("", 58288), StringTable.Get("", 59726));
                                encoder.Headers.Add(StringTable.Get("", 59790), StringTable.Get("", 60621));

                                HttpResponseStream errorResponse = new HttpResponseStream(encoder);
                                errorResponse.ContentType = StringTable.Get("", 59638);
                                // The part's status comes from a RestException, or 500 for any
                                // other exception, including access denials.
                                errorResponse.StatusCode = partError is RestException restPartError ? restPartError.StatusCode : HttpStatusCode.InternalServerError;

                                await new RestMessageWriter(errorResponse.OutputStream).WriteErrorAsync(partError).ConfigureAwait(false);
                            }

                            // Moves to the next outer part whether the part succeeded or failed.
                            await encoder.NextAsync().ConfigureAwait(false);
                        }

                        await encoder.CloseAsync().ConfigureAwait(false);
                    }
                }
                else if (string.Equals(requestPath, StringTable.Get("", 59245)))
                {
                    // The model export is only served when Metadata is enabled.
                    if (!this.Metadata)
                        throw new RestResourceNotFoundException(StringTable.Get("", 60730));

                    response.Headers.Add(noCacheHeaders);
                    response.ContentType = StringTable.Get("", 63201);
                    response.StatusCode = HttpStatusCode.OK;

                    using (Stream output = response.OutputStream)
                        this.model.Export(output);
                }
                else
                {
                    using (HttpRestRequestContext context = new HttpRestRequestContext(this, request, httpContext.Session, RestPath.Parse(rootType, requestPath, RestPathOption.None)))
                    {
                        this.BeginRequest(context);
                        try
                        {
                            // The full query string, including '?', is passed as options to the
                            // writer.
                            RestResponse result = await this.ExecuteRequestAsync(context, root, rootType).ConfigureAwait(false);
                            await this.WriteResponseAsync(context, result, request.Url.Query, new HttpResponseTarget(response)).ConfigureAwait(false);
                        }
                        catch (Exception exception)
                        {
                            LogManager.Write(LogLevel.Error, StringTable.Get("", 57775), exception);
                            throw;
                        }
                        finally
                        {
                            this.EndRequest(context);
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // Replaces status and content type with the error. For one method, named by a
                // string-table entry, no error body is written.
                response.ContentType = StringTable.Get("", 59638);
                response.StatusCode = error is RestException restError ? restError.StatusCode : HttpStatusCode.InternalServerError;
                response.Headers.Add(noCacheHeaders);

                using (Stream output = response.OutputStream)
                {
                    RestMessageWriter errorWriter = new RestMessageWriter(output);
                    if (!request.Method.Equals(StringTable.Get("", 61607), StringComparison.OrdinalIgnoreCase))
                        await errorWriter.WriteErrorAsync(error).ConfigureAwait(false);
                }
            }

            // Exceptions from closing the response are swallowed.
            try
            {
                response.Close();
            }
            catch
            {
            }
        }

    }
#pragma warning restore CS1591

}
