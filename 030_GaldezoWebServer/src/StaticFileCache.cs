/*
 * Caches files by path for the web server and builds a new entry when a file's last write time
 * changes. GetFile asks the cache provider for an entry, which the fetcher creates or reuses.
 * LoadContentAsync must run before GetContentLength, WriteToStreamAsync or Render see any content.
 * Templates and cacheable files up to 10 MiB are held in memory, with a gzip copy made on demand.
 * Other files only record their size and are streamed from disk on each write. Templates are
 * compiled once and rendered per request.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using System.IO.Compression;
using Galdezo.Cache;
using Galdezo.Logger;
using Galdezo.Template;
using Galdezo.WebServer;

internal static class StaticFileCache
{
    private const int BufferSize = 81920;
    /// <summary>
    /// 10485760 bytes is 10 MiB, and larger non-template files are streamed instead of held in
    /// memory.
    /// </summary>
    private const int MaxCachedLength = 10485760;

    // Remarks: Cache for Files.
    private static readonly DateTime MinTime = new DateTime(1601, 01, 01);
    private static readonly CacheProvider<string, CachedFile> Files = new CacheProvider<string, CachedFile>(Fetcher);
    private static CachedFile Fetcher(string path, CachedFile prev)
    {
        DateTime lastChangedAt = System.IO.File.GetLastWriteTimeUtc(path);
        // A missing file yields null rather than an entry.
        if (lastChangedAt == MinTime)
            return null;
        else if (null != prev)
            if (lastChangedAt == prev.LastWriteUtc)
                return prev;
        return new CachedFile(path, MimeTypes.GetMime(path), lastChangedAt); // All essential information about the asset should be added here.
    }

    // Cache - Files
    internal static CachedFile GetFile(string path)
    {
        return Files.GetOrAdd(path, CacheBehavior.Valid);
    }


    internal sealed class CachedFile
    {
        private readonly string Path;
        private Templater Templater;
        private byte[] BytesUncompressed;
        private byte[] BytesCompressed;
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        private readonly MimeType _mimeType;

        private readonly DateTime _dateTime;
        private readonly string _modifiedDate;

        private Galdezo.WebServer.RequestSecurity.Context security;
        internal Galdezo.WebServer.RequestSecurity.Context SecurityContext { get { return security; } private set { security = value; } }

        // From: Reading Source, to ClientHost.
        internal long FileSize = -1;

        /// <summary>
        /// Returns null with encoded false when no template is compiled, either because the file is
        /// not a template or because LoadContentAsync has not run. Output depends on input, so it
        /// is gzipped anew on every call when the client accepts it and the type is compressible.
        /// </summary>
        internal byte[] Render(IDictionary<string, object> input, bool clientAccepts, out bool encoded)
        {
            // Applies Template and returns Stream, for client to read.
            // Does not set Headers.
            if (null == Templater)
            {
                encoded = false;
                return null;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(Templater.Generate(input, TemplateEncodingType.Bytecode));
            if (clientAccepts)
                if (_mimeType.Compressable)
                {
                    encoded = true;

                    // Compress it!
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        // The GZipStream must be disposed before ToArray so its final block
                        // reaches the memory stream.
                        using (GZipStream gZipStream = new GZipStream(memoryStream, CompressionMode.Compress))
                            gZipStream.Write(bytes, 0, bytes.Length);

                        bytes = memoryStream.ToArray();
                    }
                }
                else
                    encoded = false;
            else
                encoded = false;

            return bytes;
        }

        internal MimeType MimeType { get { return _mimeType; } }
        internal DateTime LastWriteUtc { get { return _dateTime; } }
        internal string LastWriteText { get { return _modifiedDate; } }

        internal bool IsCompressible
        {
            get { return _mimeType.Compressable; }
        }

        internal bool IsCacheable
        {
            get { return _mimeType.Cacheable; }
        }

        internal CachedFile(string path, MimeType mime, DateTime dateTime)
        {
            Path = path;
            _dateTime = dateTime;
            // "r" formats the time in RFC 1123 form, as used by HTTP date headers.
            _modifiedDate = dateTime.ToString("r");
            _mimeType = mime;
        }

        // Gets the Length of an output-Stream.
        internal long GetContentLength(bool allowCompress, out bool encoded)
        {
            // Reports the compressed length only if a gzip copy exists, otherwise the in-memory
            // length, otherwise FileSize, which is -1 before any load.
            if (allowCompress)
                if (null != BytesCompressed)
                {
                    encoded = true;
                    return BytesCompressed.Length;
                }

            encoded = false;
            if (null != BytesUncompressed)
                return BytesUncompressed.Length;

            return FileSize;
        }

        // Writes Stream into Response with regard to `allowCompress` flag.
        internal async Task WriteToStreamAsync(Stream writeStream, bool allowCompress)
        {
            // Template output comes from Render, so this writes nothing for templates.
            if (MimeType.Template)
                return;

            if (allowCompress)
                if (null != BytesCompressed)
                {
                    await writeStream.WriteAsync(BytesCompressed, 0, BytesCompressed.Length).ConfigureAwait(false);
                    return;
                }

            if (null != BytesUncompressed)
            {
                await writeStream.WriteAsync(BytesUncompressed, 0, BytesUncompressed.Length).ConfigureAwait(false);
                return;
            }

            // With nothing in memory and FileSize still -1, nothing is written.
            if (FileSize != -1)
            {
                // Copy file to outputstream
                using (FileStream fsSource = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true))
                    await fsSource.CopyToAsync(writeStream).ConfigureAwait(false);
            }
        }

        internal async Task LoadContentAsync(bool allowGzip)
        {
            // These checks skip the semaphore when the wanted form is already loaded, and inside
            // the lock BytesUncompressed is checked again so that concurrent callers read the file
            // once.
            if (Templater != null)
                return;
            if (FileSize != -1)
                return;
            if (allowGzip && IsCompressible)
            {
                if (this.BytesCompressed != null)
                    return;
            }
            else if (BytesUncompressed != null)
                return;

            await this._semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // Get bytestream from file.
                if (this.BytesUncompressed == null)
                {
                    using (FileStream fsSource = File.Open(Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        long length = fsSource.Length;
                        // Templates are always loaded whatever their size or cacheability, since
                        // they must be compiled.
                        if (!MimeType.Template && (!IsCacheable || length > MaxCachedLength))
                        {
                            FileSize = length;
                        }
                        else
                        {
                            this.BytesUncompressed = new byte[length];

                            int offset = 0;
                            // Asks for chunks of at most BufferSize until offset reaches length,
                            // so a 100000-byte file is requested as 81920 and then 18080 bytes.
                            for (int currentReadSize = 0; length != offset; offset += currentReadSize)
                                currentReadSize = await fsSource.ReadAsync(this.BytesUncompressed, offset,
                                    (int)(offset + BufferSize > length ? length - offset : BufferSize)).ConfigureAwait(false);

                            // The comparison is exact and case-sensitive, so only the type
                            // text/html gets a security context.
                            if (MimeType.Type.Equals("text/html"))
                                security = new Galdezo.WebServer.RequestSecurity.HtmlContext(BytesUncompressed);

                            if (MimeType.Template)
                                Templater = Galdezo.Template.Templater.Compile(Encoding.UTF8.GetString(BytesUncompressed, 0, BytesUncompressed.Length));
                        }
                    }
                }

                // Compress bytestream if allowed.
                if (!MimeType.Template && allowGzip && IsCompressible)
                    if (this.BytesUncompressed != null)
                        if (this.BytesCompressed == null)
                            using (MemoryStream memoryStream = new MemoryStream()) // Cache as compressed
                            {
                                using (GZipStream gZipStream = new GZipStream(memoryStream, CompressionMode.Compress))
                                    gZipStream.Write(this.BytesUncompressed, 0, this.BytesUncompressed.Length);

                                this.BytesCompressed = memoryStream.ToArray();
                            }
            }
            finally
            {
                this._semaphore.Release();
            }
        }
    }
}
