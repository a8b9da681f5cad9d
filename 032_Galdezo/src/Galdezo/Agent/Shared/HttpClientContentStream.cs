/*
 * Wraps an HTTP response's content stream so that reads can honour ReadTimeout, and ties the
 * response's lifetime to the stream's. While ReadTimeout is -1, the default, both read paths pass
 * straight to the wrapped stream. Any other value runs each read under a cancellation source that
 * fires after that many milliseconds, and a cancellation caused by that source is rethrown as
 * TimeoutException. Length comes from the Content-Length header. Disposing the stream also
 * disposes the response unless the base wrapper's leaveOpen flag is set.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Galdezo.Common;

namespace Galdezo.Agent.Shared
{
    public sealed class HttpClientContentStream : WrapperStream
    {
        private readonly HttpResponseMessage response;
        public override bool CanTimeout
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// -1 means no timeout, and any other value is a delay in milliseconds for a
        /// CancellationTokenSource, so values below -1 make the next read throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private int readTimeout = -1;
        public override int ReadTimeout
        {
            get
            {
                return readTimeout;
            }
            set
            {
                readTimeout = value;
            }
        }
        public override long Length
        {
            get
            {
                // Reports -1 when the response has no Content-Length header, so callers must not
                // treat Length as a byte count without checking.
                return response.Content.Headers.ContentLength ?? -1;
            }
        }
        /// <summary>
        /// The content stream is obtained synchronously and handed to the base wrapper; the
        /// response itself is kept for Length and for disposal.
        /// </summary>
        public HttpClientContentStream(HttpResponseMessage response) : base(response.Content.ReadAsStream())
        {
            this.response = response;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (readTimeout == -1)
            {
                return stream.Read(buffer, offset, count);
            }
            else
            {
                using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(readTimeout);
                try
                {
                    // The async read is started on the thread pool and then blocked on so the
                    // timed token can abort it; a cancelled read reaches Wait as an
                    // AggregateException, which the second catch maps to TimeoutException, while
                    // other inner exceptions are rethrown unwrapped.
                    Task<int> t = Task.Run(() => stream.ReadAsync(buffer, offset, count, cancellationTokenSource.Token));
                    t.Wait();
                    return t.Result;
                }
                catch (TaskCanceledException)
                {
                    throw new TimeoutException();
                }
                catch (AggregateException e)
                {
                    if (e.InnerException is TaskCanceledException)
                    {
                        throw new TimeoutException();
                    }
                    throw e.InnerException!;
                }
            }
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            if (readTimeout == -1)
            {
                return await stream.ReadAsync(buffer, offset, count, cancellationToken);
            }
            else
            {
                using CancellationTokenSource cancellationTokenSource = cancellationToken != CancellationToken.None ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken) : new CancellationTokenSource();

                // The timer starts only now, so the timeout covers this single read, not the time
                // spent before it.
                cancellationTokenSource.CancelAfter(readTimeout);
                try
                {
                    return await stream.ReadAsync(buffer, offset, count, cancellationTokenSource.Token);
                }
                catch (TaskCanceledException ex) when (ex.CancellationToken == cancellationTokenSource.Token && !cancellationToken.IsCancellationRequested)
                {
                    // Only the timer's own cancellation becomes a timeout; if the caller's token
                    // was cancelled, the TaskCanceledException propagates unchanged so callers can
                    // tell the two apart.
                    throw new TimeoutException();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // The base is disposed inside try so the response is still released in finally
                // even if base disposal throws.
                base.Dispose(disposing);
            }
            finally
            {
                // The response is released only on explicit disposal and only when the wrapper was
                // not asked to leave its stream open.
                if (disposing)
                {
                    if (!this.leaveOpen)
                    {
                        response.Dispose();
                    }
                }
            }
        }
    }
}
