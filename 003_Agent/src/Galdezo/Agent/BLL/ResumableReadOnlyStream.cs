using System;
using System.IO;
using System.Threading;

namespace Galdezo.Agent.BLL;

/// <summary>
/// A read-only stream of known length that, when reading fails, asks for a new source stream at the
/// position reached (<see cref="GetStream"/>) and goes on, up to <see cref="MaxResumes"/> times.
/// </summary>
public abstract class ResumableReadOnlyStream : Stream
{
    private readonly long length;
    private long position;
    private Stream? stream;
    private int attempts;

    /// <summary>How often reading may resume after a failure.</summary>
    public int MaxResumes { get; set; } = 3;

    /// <summary>Milliseconds to wait before resuming.</summary>
    public int DelayBeforeResume { get; set; } = 1000;

    /// <summary>Whether the wait grows with each attempt.</summary>
    public bool IncreaseDelayPerAttempt { get; set; } = true;

    protected ResumableReadOnlyStream(long length)
    {
        this.length = length;
    }

    /// <summary>Opens the source at <paramref name="position"/>; null when none can be opened.</summary>
    protected abstract Stream? GetStream(long position);

    /// <summary>Called with each failure that reading resumes after.</summary>
    protected virtual void ResumableException(Exception ex)
    {
    }

    /// <summary>Called when reading gives up.</summary>
    protected virtual void MaxAttemptsReached(Exception? lastEx)
    {
    }

    /// <summary>
    /// Reports a failure found by the reader (such as a bad hash): the source is dropped and, with
    /// <paramref name="restart"/>, reading starts again at the beginning.
    /// </summary>
    public void RaiseException(Exception ex, bool restart)
    {
        ResumableException(ex);
        CloseSource();
        if (restart)
            position = 0;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        while (true)
        {
            try
            {
                stream ??= GetStream(position) ?? throw new IOException("No source to read from.");
                int read = stream.Read(buffer, offset, (int)Math.Min(count, Math.Max(0, length - position)));
                if (read == 0 && count > 0 && position < length)
                    throw new EndOfStreamException();
                position += read;
                return read;
            }
            catch (Exception ex) when (ex is IOException || ex is System.Net.Http.HttpRequestException || ex is TimeoutException)
            {
                CloseSource();
                if (attempts >= MaxResumes)
                {
                    MaxAttemptsReached(ex);
                    throw;
                }
                attempts++;
                ResumableException(ex);
                Thread.Sleep(IncreaseDelayPerAttempt ? DelayBeforeResume * attempts : DelayBeforeResume);
            }
        }
    }

    private void CloseSource()
    {
        stream?.Dispose();
        stream = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            CloseSource();
        base.Dispose(disposing);
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => length;

    public override long Position
    {
        get => position;
        set => throw new NotSupportedException();
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
