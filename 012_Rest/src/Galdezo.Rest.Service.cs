using System;
using System.Collections.Generic;
using System.Threading.Tasks;
/// <summary>
/// Holds four numeric version parts plus a label, all set once by the static constructor, and
/// formats them on demand through ToVersionString.
/// </summary>
internal static class VersionInfo {
internal static int MajorVersion;
internal static int MinorVersion;
internal static int BuildNumber;
internal static int Revision;
internal static string RawLabel;
internal static string Label;
static VersionInfo() {
VersionInfo.MajorVersion = 4;
VersionInfo.MinorVersion = 2;
VersionInfo.BuildNumber = 3735;
VersionInfo.Revision = 5913;
VersionInfo.RawLabel = "";
VersionInfo.Label = StringTable.Get("", 58890);
// Label keeps its table default when RawLabel is blank, equals either of two table strings
// ignoring case, or starts with a third; only otherwise does RawLabel become Label.
if (string.IsNullOrWhiteSpace(VersionInfo.RawLabel) || VersionInfo.RawLabel.Equals(StringTable.Get("", 58357), StringComparison.OrdinalIgnoreCase) || VersionInfo.RawLabel.Equals(StringTable.Get("", 61998), StringComparison.OrdinalIgnoreCase) || VersionInfo.RawLabel.StartsWith(StringTable.Get("", 57739), StringComparison.OrdinalIgnoreCase)) {
VersionInfo.Label = StringTable.Get("", 58890);
return;
}
VersionInfo.Label = VersionInfo.RawLabel;
}
internal static string ToVersionString() {
// Major, minor, build and revision are joined by the same table separator; the label, wrapped
// between two other table strings, is appended only when it differs from a fixed table value,
// using ordinal comparison.
return VersionInfo.MajorVersion.ToString() + StringTable.Get("", 63252) + VersionInfo.MinorVersion.ToString() + StringTable.Get("", 63252) + VersionInfo.BuildNumber.ToString() + StringTable.Get("", 63252) + VersionInfo.Revision.ToString() + (!VersionInfo.Label.Equals(StringTable.Get("", 57575)) ? StringTable.Get("", 62162) + VersionInfo.Label + StringTable.Get("", 58776) : "");
}
}
internal sealed class WrappedValue {
readonly object value;
public object Value {
get {
return this.value;
}
}
internal WrappedValue(object value) {
this.value = value;
}
}
/// <summary>
/// Pairs a transaction with a wrapped context and keeps a per-request name-to-object map that
/// ResolveSegment reads.
/// </summary>
internal sealed class RequestContext {
readonly global::Galdezo.Rest.RestTransaction transaction;
readonly WrappedValue context;
public global::Galdezo.Rest.RestTransaction Transaction {
get {
return this.transaction;
}
}
public WrappedValue Context {
get {
return this.context;
}
}
internal Dictionary<string, object> Items {
get {
return this.items;
}
}
readonly Dictionary<string, object> items = new Dictionary<string, object>();
internal RequestContext(WrappedValue context, global::Galdezo.Rest.RestTransaction transaction) {
this.context = context;
this.transaction = transaction;
}
/// <summary>
/// The key runs up to the first slash, and the remainder keeps that slash, so "a/b" yields key "a"
/// and remainder "/b". A slash at index 0, or no slash, makes the whole path the key. A key not in
/// Items throws a bad-request exception carrying the key, and remainder is then left unset.
/// </summary>
internal object ResolveSegment(string path, out string remainder) {
int slash = path.IndexOf('/');
string key = slash > 0 ? path.Substring(0, slash) : path;
object item;
if (!this.Items.TryGetValue(key, out item)) {
throw new global::Galdezo.Rest.RestBadRequestException(StringTable.Get("", 63624), new object[]{ key });
}
// With no later slash, remainder becomes a fixed table string instead of an empty substring.
remainder = slash > 0 ? path.Substring(slash) : StringTable.Get("", 59690);
return item;
}
}
/// <summary>
/// Annotations are keyed by name, so Add and AddRange overwrite an earlier entry with the same name
/// and the last one wins.
/// </summary>
internal class AnnotationSet {
bool isEnabled;
IEnumerable<global::Galdezo.Rest.RestEntry> entries;
int depth;
internal IEnumerable<global::Galdezo.Rest.IRestAnnotation> Annotations {
get {
return this.annotations.Values;
}
}
internal bool IsEnabled {
get {
return this.isEnabled;
}
set {
this.isEnabled = value;
}
}
internal IEnumerable<global::Galdezo.Rest.RestEntry> Entries {
get {
return this.entries;
}
set {
this.entries = value;
}
}
internal int Depth {
get {
return this.depth;
}
set {
this.depth = value;
}
}
readonly Dictionary<string, global::Galdezo.Rest.IRestAnnotation> annotations = new Dictionary<string, global::Galdezo.Rest.IRestAnnotation>();
internal AnnotationSet() {
}
internal void Add(global::Galdezo.Rest.IRestAnnotation annotation) {
this.annotations[annotation.Name] = annotation;
}
internal void AddRange(IEnumerable<global::Galdezo.Rest.IRestAnnotation> items) {
foreach (global::Galdezo.Rest.IRestAnnotation annotation in items) {
this.annotations[annotation.Name] = annotation;
}
}
}
internal sealed class AnnotationWriter : global::Galdezo.Rest.RestEntryWriter {
internal AnnotationWriter(global::Galdezo.Json.JsonStreamWriter writer) : base(writer) {
}
/// <summary>
/// Only at stream depth 0 does it mark this writer as a resource set, open the outer object, write
/// each annotation as a prefixed key-value pair and write the array key; the array itself is opened
/// at any depth.
/// </summary>
public async Task WriteAnnotations(AnnotationSet annotations) {
if (this.writer.Depth == 0) {
this.type = global::Galdezo.Rest.RestEntryWriter.RestEntryWriterType.ResourceSet;
await this.writer.WriteStartObjectAsync().ConfigureAwait(false);
foreach (global::Galdezo.Rest.IRestAnnotation annotation in annotations.Annotations) {
await this.writer.WriteKeyValueAsync(StringTable.Get("", 57846) + annotation.Name, annotation.Value).ConfigureAwait(false);
}
await this.writer.WriteKeyAsync(StringTable.Get("", 60786)).ConfigureAwait(false);
}
await this.writer.WriteStartArrayAsync().ConfigureAwait(false);
}
/// <summary>
/// Each annotation is keyed as prefix plus a table separator plus its name, written before the
/// array that the bare prefix introduces.
/// </summary>
public async Task WriteNamedAnnotations(string prefix, AnnotationSet annotations) {
foreach (global::Galdezo.Rest.IRestAnnotation annotation in annotations.Annotations) {
await this.writer.WriteKeyValueAsync(prefix + StringTable.Get("", 60054) + annotation.Name, annotation.Value).ConfigureAwait(false);
}
await this.writer.WriteKeyAsync(prefix).ConfigureAwait(false);
await this.writer.WriteStartArrayAsync().ConfigureAwait(false);
}
public override async Task WriteEndAsync() {
await base.WriteEndAsync().ConfigureAwait(false);
// When this writer began a resource set and the stream reports depth 2 after the base end, two
// further end calls are written to the stream.
if (this.type == global::Galdezo.Rest.RestEntryWriter.RestEntryWriterType.ResourceSet && this.writer.Depth == 2) {
await this.writer.WriteEndAsync().ConfigureAwait(false);
await this.writer.WriteEndAsync().ConfigureAwait(false);
}
}
}
