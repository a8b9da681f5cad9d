using System;
using System.IO;
using Galdezo.Common;

/// <summary>
/// A stream handed on with a length the inner stream can't tell (an HTTP body's Content-Length) and an action
/// run once it is disposed (dispose the response, delete the downloaded file).
/// </summary>
internal sealed class OverridableStream : WrapperStream
{
    private bool disposed;

    internal OverridableStream(Stream stream, bool leaveOpen) : base(stream, leaveOpen)
    {
    }

    internal long? OverrideLength { get; set; }

    internal Action<OverridableStream> OnDisposed { get; set; }

    public override long Length => OverrideLength ?? base.Length;

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing && !disposed)
        {
            disposed = true;
            OnDisposed?.Invoke(this);
        }
    }
}
