/*
 * Adapts an HttpListenerResponse to the HttpResponse abstraction and decides on gzip at the first
 * write instead of at construction. Writes go to a ResponseOutput, which on first use calls
 * OpenOutput to choose between the counted stream over the listener's output and a gzip stream
 * layered on top of it. Handlers can therefore still set headers, the content type or
 * AllowCompression until they write. Close disposes that output before closing the listener
 * response, so the gzip trailer reaches the counted stream first.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using Galdezo.Common;

namespace Galdezo.WebServer {
    public class HttpResponseListener : HttpResponse {
        private readonly HttpListenerResponse response;
        /// <summary>
        /// This stream sits directly over the listener's output, beneath any gzip layer, so
        /// BytesWritten and the progress events see the bytes as they are sent, whether compressed
        /// or not.
        /// </summary>
        private readonly CountedStream Stream;
        private readonly Stream output;
        private readonly bool compress;
        private readonly bool monitor;

        public override HttpStatusCode StatusCode {
            get => (HttpStatusCode)response.StatusCode;
            set { response.StatusCode = (int)value; }
        }

        public override WebHeaderCollection Headers => response.Headers;
        public override void AddHeader(string name, string value) {
            response.AddHeader(name, value);
        }

        public override long ContentLength64 {
            get => response.ContentLength64;
            set { response.ContentLength64 = value; }
        }

        public override Stream OutputStream => output;
        public override void Close() {
            output.Dispose();
            response.Close();
        }
        public override Encoding ContentEncoding {
            get => response.ContentEncoding;
            set { response.ContentEncoding = value; }
        }
        public override void SetCookie(Cookie cookie) => response.SetCookie(cookie);

        public long BytesWritten => Stream.BytesWritten;

        public override event MonitorStream.ProgressEventHandler WrittenProgressChanged {
            // Without monitoring, subscriptions are dropped silently, and the handlers are never
            // called.
            add { if (monitor) Stream.WrittenProgressChanged += value; }
            remove { if (monitor) Stream.WrittenProgressChanged -= value; }
        }

        public override event AsyncEvents.AsyncEventHandler<MonitorStream.ProgressEventArgs> WrittenProgressChangedAsync {
            add { if (monitor) Stream.WrittenProgressChangedAsync += value; }
            remove { if (monitor) Stream.WrittenProgressChangedAsync -= value; }
        }

        /// <param name="compress">Whether the client accepts gzip.</param>
        /// <param name="monitor">Whether written progress is reported.</param>
        internal HttpResponseListener(HttpListenerResponse response, bool compress, bool monitor) {
            this.response = response ?? throw new ArgumentException("response is null", nameof(response));
            this.Stream = new CountedStream(this.response.OutputStream);
            this.output = new ResponseOutput(this);
            this.compress = compress;
            this.monitor = monitor;
        }

        // At the first write: gzip when the client accepts it, the handler allows it and set no
        // encoding of its own, and the content type compresses.
        private Stream OpenOutput() {
            if (!compress || !AllowCompression || response.Headers["Content-Encoding"] != null || !MimeTypes.CanCompress(response.ContentType))
                return Stream;

            // The compressed length is unknown until the gzip stream closes, so the response is
            // sent chunked. Setting leaveOpen to true keeps the gzip stream's disposal from
            // closing the counted stream, which response.Close still needs.
            response.AddHeader("Content-Encoding", "gzip");
            response.SendChunked = true;
            return new GZipStream(Stream, CompressionLevel.Fastest, true);
        }

        private sealed class ResponseOutput : Stream {
            private readonly HttpResponseListener owner;
            private Stream target;

            /// <summary>
            /// The choice of stream is made lazily at the first Write and then kept for the rest of
            /// the response.
            /// </summary>
            private Stream Target => target ??= owner.OpenOutput();

            internal ResponseOutput(HttpResponseListener owner) {
                this.owner = owner;
            }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            /// <summary>
            /// Flushing before any write does nothing and does not force the choice, so compression
            /// can still be decided afterwards.
            /// </summary>
            public override void Flush() => target?.Flush();
            public override System.Threading.Tasks.Task FlushAsync(System.Threading.CancellationToken cancellationToken) => target?.FlushAsync(cancellationToken) ?? System.Threading.Tasks.Task.CompletedTask;
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => Target.Write(buffer, offset, count);
            public override System.Threading.Tasks.Task WriteAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken) => Target.WriteAsync(buffer, offset, count, cancellationToken);

            protected override void Dispose(bool disposing) {
                // Disposing a gzip target writes its trailer, while the plain counted stream is
                // left for response.Close. If nothing was ever written, target is null and no gzip
                // header was ever added.
                if (disposing && target != owner.Stream)
                    target?.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
