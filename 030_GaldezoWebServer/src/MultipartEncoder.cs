using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Galdezo.WebServer
{
    public sealed class MultipartEncoder : Stream
    {
        private static readonly byte[] _nl = { 0x0D, 0x0A };
        private static readonly byte[] _endnl = { 0x2D, 0x2D, 0x0D, 0x0A };

        private readonly Stream _stream;
        private readonly byte[] _boundry;
        private bool _started;

        public string Boundry => Encoding.ASCII.GetString(_boundry, 4, _boundry.Length - 4);

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => throw new NotImplementedException();

        public override long Position { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        /// <summary>
        /// Allows you to add headers for a specific multipart part.
        /// </summary>
        public WebHeaderCollection Headers { get => _headers; }

        private readonly WebHeaderCollection _headers = new WebHeaderCollection();

        private readonly bool _closeStream = true;

        /// <summary>
        /// Constructs a new instance of the form data encoder. Will close the underlying stream when disposed.
        /// </summary>
        /// <param name="boundry">The boundry, without the two leading dashes, to use between each part.</param>
        /// <param name="stream">The underlying stream.</param>
        public MultipartEncoder(string boundry, Stream stream) : this(boundry, stream, true) { }

        /// <summary>
        /// Constructs a new instance of the form data encoder.
        /// </summary>
        /// <param name="boundry">The boundry, without the two leading dashes, to use between each part.</param>
        /// <param name="stream">The underlying stream.</param>
        /// <param name="closeStream">Indicates whether the underlying stream should close when <see cref="Close"/> or <see cref="CloseAsync"/> is called.</param>
        public MultipartEncoder(string boundry, Stream stream, bool closeStream)
        {
            _closeStream = closeStream;
            _boundry = Encoding.ASCII.GetBytes("--" + boundry);
            _stream = stream;
        }

        public override void Flush() { }

        public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public override int Read(byte[] buffer, int offset, int count) => throw new NotImplementedException();

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => throw new NotImplementedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotImplementedException();

        public override void SetLength(long value) => throw new NotImplementedException();

        /// <summary>
        /// Finishes the current part and starts the next part for this stream. Set any headers for the next part after calling this method.
        /// </summary>
        public async Task NextAsync()
        {
            await WriteMessageAsync().ConfigureAwait(false);
            Headers.Clear();
            _started = false;
        }

        private void WriteMessage()
        {
            if (_started) return;

            _stream.Write(_boundry, 0, _boundry.Length);
            _stream.Write(_nl, 0, _nl.Length);

            for (var i = 0; i < _headers.Count; i++)
            {
                var key = _headers.GetKey(i);
                foreach (var value in _headers.GetValues(i))
                {
                    var bytes = Encoding.ASCII.GetBytes($"{key}: {value}");
                    _stream.Write(bytes, 0, bytes.Length);
                }
            }

            _stream.Write(_nl, 0, _nl.Length);

            _started = true;
        }

        private async Task WriteMessageAsync()
        {
            if (_started) return;

            await _stream.WriteAsync(_boundry, 0, _boundry.Length).ConfigureAwait(false);
            await _stream.WriteAsync(_nl, 0, _nl.Length).ConfigureAwait(false);

            for (var i = 0; i < _headers.Count; i++)
            {
                var key = _headers.GetKey(i);
                foreach (var value in _headers.GetValues(i))
                {
                    var bytes = Encoding.ASCII.GetBytes($"{key}: {value}");
                    await _stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                }
            }

            await _stream.WriteAsync(_nl, 0, _nl.Length).ConfigureAwait(false);

            _started = true;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            WriteMessage();

            _stream.Write(buffer, offset, count);
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            await WriteMessageAsync().ConfigureAwait(false);
            await _stream.WriteAsync(buffer, offset, count).ConfigureAwait(false);
        }

        /// <summary>
        /// Closes and disposes the stream.
        /// </summary>
        public override void Close()
        {
            _stream.Write(_boundry, 0, _boundry.Length);
            _stream.Write(_endnl, 0, _endnl.Length);

            if (_closeStream)
            {
                _stream.Close();
            }

            base.Close();
        }

        /// <summary>
        /// Closes and disposes the stream.
        /// </summary>
        public async Task CloseAsync()
        {
            await _stream.WriteAsync(_boundry, 0, _boundry.Length).ConfigureAwait(false);
            await _stream.WriteAsync(_endnl, 0, _endnl.Length).ConfigureAwait(false);
            await _stream.FlushAsync().ConfigureAwait(false);

            if (_closeStream)
            {
                _stream.Close();
            }

            base.Close();
        }
    }
}
