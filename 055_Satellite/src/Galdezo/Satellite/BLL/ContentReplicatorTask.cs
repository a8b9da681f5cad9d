/*
 * Downloads one content item into a local file and lets readers stream that file while the
 * download is still running. A caller assigns sources through SetSources or StartDownload, then
 * EnsureDownloading runs RunDownload on a long-running task. RunDownload tries the direct URL
 * first and then each peer in order, copying through CopyAndVerify until one source delivers
 * content.Size bytes whose SHA-256 hash matches content.Hash. Readers from OpenStream are tracked
 * by weak reference; after each write the shared byte count is published and every live reader is
 * woken so its Read can return the new bytes. If no source succeeds, the file is deleted, the
 * state becomes Unavailable and waiting readers are woken so their reads fail.
 */
using Galdezo.Common;
using Galdezo.Server.Connector;
using Galdezo.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Galdezo.Satellite.BLL
{
    /// <summary>
    ///     Download content task
    /// </summary>
    public class ContentReplicatorTask
    {
        /// <summary>
        ///     Content object
        /// </summary>
        internal Content Content
        {
            get
            {
                return content;
            }
        }

        /// <summary>
        ///     Number of bytes in the file currently available.
        /// </summary>
        internal long BytesDownloaded
        {
            get
            {
                // Interlocked.Read gives an untorn 64-bit value, because the download thread
                // writes this counter while reader threads read it.
                return Interlocked.Read(ref bytesDownloaded);
            }
        }

        /// <summary>
        ///     The download task is completed.
        /// </summary>
        internal bool IsCompleted
        {
            get
            {
                // EnsureDownloading must have run first: downloadTask stays null until then, and
                // this getter dereferences it.
                return downloadTask.IsCompleted;
            }
        }

        internal ContentState State
        {
            get
            {
                return state;
            }
        }

        internal ContentReplicatorTask.DownloadSource[] Sources
        {
            get
            {
                return sources;
            }
        }


        private readonly object readersLock = new object();

        /// <summary>
        /// Readers are held weakly so an abandoned ReplicationStream can still be collected;
        /// NotifyReaders removes entries whose target is gone.
        /// </summary>
        private readonly List<WeakReference> readers = new List<WeakReference>();

        private Task downloadTask;

        /// <summary>
        /// Guards the check-and-start in EnsureDownloading so concurrent callers cannot start two
        /// download tasks.
        /// </summary>
        private readonly object taskLock = new object();

        private ContentState state;

        private readonly Content content;

        /// <summary>
        /// Byte count that readers may consume; it is updated only after a flush, and only while at
        /// least one reader is registered.
        /// </summary>
        private long bytesDownloaded;

        private readonly string filePath;

        private string directDownloadUrl;

        /// <summary>
        /// Starts empty, so without SetSources RunDownload can try only the direct URL.
        /// </summary>
        private ContentReplicatorTask.DownloadSource[] sources = new ContentReplicatorTask.DownloadSource[0];

        /// <summary>
        ///     ContentReplicatorTask constructor
        /// </summary>
        /// <param name="content">Content object</param>
        internal ContentReplicatorTask(Content content)
        {
            // The writer in RunDownload and every ReplicationStream open this same path.
            filePath = Contents.GetFilePath(content.ID);
            this.content = content;
        }

        private Stream OpenFile()
        {
            // OpenOrCreate lets a reader open before the writer has created the file, and
            // FileShare.ReadWrite is compatible with the writer's FileAccess.Write plus
            // FileShare.Read handle.
            return File.Open(filePath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
        }

        /// <summary>
        ///     Publishes file for all linked streams.
        /// </summary>
        internal int NotifyReaders()
        {
            int notified = 0;
            lock (readersLock)
            {
                // Walking from the end means RemoveAt never shifts an entry that has not been
                // visited yet; with three readers the indexes go 2, 1, 0.
                int i = readers.Count;
                while (i-- > 0)
                {
                    ReplicationStream stream = readers[i].Target as ReplicationStream;
                    if (stream == null)
                    {
                        readers.RemoveAt(i);
                    }
                    else
                    {
                        stream.SignalAvailable();
                        notified++;
                    }
                }
            }
            return notified;
        }

        /// <summary>
        ///     Opens the file in shared read/write. The stream synchronizes with the progress of the replication.
        /// </summary>
        /// <returns></returns>
        internal Stream OpenStream()
        {
            ContentReplicatorTask.ReplicationStream stream = new ContentReplicatorTask.ReplicationStream(this);
            lock (readersLock)
            {
                // Registering before returning means the next progress notification from a running
                // download already reaches this stream.
                readers.Add(new WeakReference(stream));
            }
            return stream;
        }

        /// <summary>
        ///     Specifies list of sources for the content replication.
        /// </summary>
        /// <param name="sources"></param>
        internal void SetSources(ICollection<PrimaryServerClient> sources, Guid token, string DirectDownload = null)
        {
            // A null value makes RunDownload skip the direct attempt and go straight to the peers.
            directDownloadUrl = DirectDownload;
            // The array is replaced as a whole and every entry carries the same token; three
            // clients give three entries, each with sourceId equal to token.
            this.sources = new ContentReplicatorTask.DownloadSource[sources.Count];
            int index = 0;
            foreach (PrimaryServerClient source in sources)
            {
                this.sources[index++] = new ContentReplicatorTask.DownloadSource
                {
                    sourceId = token,
                    peer = source
                };
            }
        }

        /// <summary>
        ///     Start the download task.
        /// </summary>
        internal void EnsureDownloading()
        {
            lock (taskLock)
            {
                // A new task starts when none exists yet, or when the previous one finished
                // without making the content Available, for example after a failed run set it to
                // Unavailable. A running task or a successful download is left alone.
                if (downloadTask == null || (downloadTask.IsCompleted && state != ContentState.Available))
                {
                    state = ContentState.Download;
                    downloadTask = Task.Factory.StartNew(RunDownload, TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach);
                }
            }
        }

        /// <summary>
        ///     Assigns sources and starts the download process.
        /// </summary>
        internal void StartDownload(ICollection<PrimaryServerClient> sources, Guid token)
        {
            // Passing null clears any direct URL that an earlier SetSources call stored.
            SetSources(sources, token, null);
            EnsureDownloading();
        }

        internal void CopyAndVerify(Stream fs, Stream ns, byte[] buffer)
        {
            // Every read from the network stream goes through this wrapper, which is built with
            // the expected size.
            using (Common.MonitorStream monitorStream = new Common.MonitorStream(ns, content.Size))
            {
                state = ContentState.Download;
                long copied = 0L;
                using (SHA256 sha256 = SHA256.Create())
                {
                    // Copies until at least content.Size bytes have arrived, so a zero-byte
                    // content finishes at once and is only hash-checked.
                    while (content.Size > copied)
                    {
                        int read = monitorStream.Read(buffer, 0, buffer.Length);
                        if (read == 0)
                        {
                            // A zero read before the size is reached means the source ended early;
                            // the exception makes RunDownload move on to the next source.
                            throw new IOException("Remote Stream Closed");
                        }
                        fs.Write(buffer, 0, read);
                        // The hash is built one chunk at a time, so the whole file never has to be
                        // held in memory; the output buffer is the input buffer, so its contents
                        // stay the same.
                        sha256.TransformBlock(buffer, 0, read, buffer, 0);
                        copied += read;
                        // Flushing before publishing the count ensures that any byte a reader is
                        // told about is already in the file.
                        if (readers.Count > 0)
                        {
                            fs.Flush();
                            Interlocked.Exchange(ref bytesDownloaded, copied);
                            NotifyReaders();
                        }
                    }
                    // The empty final block completes the hash. BitConverter yields text like
                    // "AB-01", which becomes "AB01" after the dashes are removed, and it is
                    // compared to the expected hash without regard to case.
                    sha256.TransformFinalBlock(buffer, 0, 0);
                    string hash = BitConverter.ToString(sha256.Hash).Replace("-", "");
                    if (!string.Equals(hash, content.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        // By this point the data has already been written to the file and possibly
                        // published to readers.
                        throw new InvalidDataException(string.Format("Incoming hash does not match: {0} != {1}", hash, content.Hash));
                    }
                }
                // Sets both this task's state and the Content object to Available; the final
                // notify wakes readers so they can finish reading to the end.
                state = (content.State = ContentState.Available);
                NotifyReaders();
            }
        }

        internal void RunDownload()
        {
            // An 81920-byte buffer is reused for every copy attempt.
            byte[] buffer = new byte[81920];
            LogManager.Write(LogLevel.Trace, "Starting replication. File: {0}", new object[]
            {
                content.ID
            });
            // One write handle is opened for all attempts and closed when the method returns or
            // falls out of the loop.
            using (FileStream fileStream = File.Open(filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
            {
                Uri uri;
                if (!string.IsNullOrEmpty(directDownloadUrl) && Uri.TryCreate(directDownloadUrl, UriKind.Absolute, out uri))
                {
                    // Drops the query string, so the logged address leaves out any parameters in
                    // the URL.
                    string baseUri = uri.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.Unescaped);
                    LogManager.Write(LogLevel.Info, string.Format("{0}: Replicate From Direct Download: {1}", content.ID, baseUri));
                    try
                    {
                        HttpWebRequest httpWebRequest = WebRequest.Create(uri) as HttpWebRequest;
                        // 300000 ms, or five minutes, for the request.
                        httpWebRequest.Timeout = 300000;
                        Stream responseStream = httpWebRequest.GetResponse().GetResponseStream();
                        // An empty response logs a warning and falls through to the peer sources
                        // without throwing.
                        if (responseStream == null || responseStream == Stream.Null)
                        {
                            LogManager.Write(LogLevel.Warning, string.Format("{0}: Stream null {1}", content.ID, baseUri));
                        }
                        else
                        {
                            CopyAndVerify(fileStream, responseStream, buffer);
                            LogManager.Write(LogLevel.Info, string.Format("{0}: Download completed - Directurl", content.ID, baseUri));
                            LogManager.Write(LogLevel.Trace, "Download Completed. Content-ID: {0}", new object[]
                            {
                                content.ID
                            });
                            // Returning leaves the using block, which closes the file, and skips
                            // the delete and Unavailable steps below.
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the direct attempt, including a hash mismatch, is
                        // logged and the peers are tried next.
                        LogManager.Write(LogLevel.Warning, string.Format("{0}: Failed to replicate from sources No. {1}", content.ID, baseUri), ex);
                    }
                }
                // Peers are tried in array order, and the first one that completes ends the
                // method.
                foreach (ContentReplicatorTask.DownloadSource s in sources)
                {
                    LogManager.Write(LogLevel.Info, "{0}: Replicate from Token: {1} - {2}, Sats-Token {3}", new object[]
                    {
                        content.ID,
                        s.peer.Zone?.Name,
                        s.peer.ServerName,
                        s.sourceId
                    });
                    try
                    {
                        // The shared token is sent as the channel argument along with the content
                        // endpoint path.
                        Stream stream = s.peer.OpenChannel("api/Satellite/GetContent", s.sourceId.ToString());
                        if (stream == null || stream == Stream.Null)
                        {
                            LogManager.Write(LogLevel.Warning, "{0}: Stream null - {1} - {2}, Sats-Token {3}", new object[]
                            {
                                content.ID,
                                s.peer.Zone?.Name,
                                s.peer.ServerName,
                                s.sourceId
                            });
                        }
                        else
                        {
                            CopyAndVerify(fileStream, stream, buffer);
                            LogManager.Write(LogLevel.Info, "{0}: Download completed - {1} - {2}, Sats-Token {3}", new object[]
                            {
                                content.ID,
                                s.peer.Zone?.Name,
                                s.peer.ServerName,
                                s.sourceId
                            });
                            LogManager.Write(LogLevel.Trace, "Download Completed. Content-ID: {0}", new object[]
                            {
                                content.ID
                            });
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.Write(LogLevel.Warning, "{0}: Failed to replicate from - {1} - {2} - {3} {4}", new object[]
                        {
                            content.ID,
                            s.peer.Zone?.Name,
                            s.peer.ServerName,
                            s.sourceId,
                            ex
                        });
                    }
                }
            }
            // Reached only when neither the direct URL nor any peer completed a verified copy.
            LogManager.Write(LogLevel.Trace, "{0}: Failed to replicate Deleting!", new object[]
            {
                content.ID
            });
            try
            {
                // Deletion errors are swallowed so that the state change and reader notification
                // below still happen.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch
            {
            }
            // Unavailable makes every blocked reader throw after it wakes, and it allows a later
            // EnsureDownloading call to start a new attempt.
            state = ContentState.Unavailable;
            NotifyReaders();
        }

        /// <summary>
        /// Read-only, forward-only stream over the partially written file that blocks until the
        /// replicator has published bytes beyond its position.
        /// </summary>
        private class ReplicationStream : Stream
        {
            public override bool CanRead
            {
                get
                {
                    return true;
                }
            }

            public override bool CanSeek
            {
                get
                {
                    return false;
                }
            }

            public override bool CanWrite
            {
                get
                {
                    return false;
                }
            }

            public override long Length
            {
                get
                {
                    // Reports the final content size, not how many bytes have been downloaded so
                    // far.
                    return replicator.Content.Size;
                }
            }

            public override long Position
            {
                get
                {
                    return fileStream.Position;
                }
                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool CanTimeout
            {
                get
                {
                    return fileStream.CanTimeout;
                }
            }

            public override int ReadTimeout
            {
                get
                {
                    return fileStream.ReadTimeout;
                }
                set
                {
                    fileStream.ReadTimeout = value;
                }
            }

            private readonly object signalLock = new object();

            /// <summary>
            /// Starts signalled, so a wait that follows a reset only blocks when a real shortage
            /// was seen under the lock.
            /// </summary>
            private readonly ManualResetEventSlim availableEvent = new ManualResetEventSlim(true);

            private readonly ContentReplicatorTask replicator;

            private readonly Stream fileStream;

            /// <summary>
            ///     Stream constructor
            /// </summary>
            /// <param name="rt">Content Download Task</param>
            internal ReplicationStream(ContentReplicatorTask rt)
            {
                replicator = rt;
                // Each reader has its own file handle, so positions are independent.
                fileStream = rt.OpenFile();
            }

            internal void SignalAvailable()
            {
                // Taking the same lock that Read holds while it re-checks and resets means a Set
                // cannot land between that check and Reset and be wiped out.
                lock (signalLock)
                {
                    availableEvent.Set();
                }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                long position;
                // Reaching the final content size ends the stream, and Read returns 0.
                while ((position = fileStream.Position) != replicator.Content.Size)
                {
                    long available;
                    // Fast path: when bytes beyond the current position are already published, the
                    // method reads without touching the event.
                    if ((available = replicator.BytesDownloaded) == position)
                    {
                        // Re-checks the count under the lock before resetting; a signal that comes
                        // after the lock is released leaves the event set, so Wait returns.
                        lock (signalLock)
                        {
                            available = replicator.BytesDownloaded;
                            if (available == position)
                            {
                                availableEvent.Reset();
                            }
                        }
                        availableEvent.Wait();
                        available = replicator.BytesDownloaded;
                        // After waking, an Unavailable state means the download failed and the
                        // file may be gone, so the read fails.
                        if (replicator.State == ContentState.Unavailable)
                        {
                            throw new IOException();
                        }
                    }
                    // Reads never pass the published count; at position 1000 with 5000 bytes
                    // available and count 8192, at most 4000 bytes are read.
                    return fileStream.Read(buffer, offset, (int)Math.Min(count, available - position));
                }
                return 0;
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }

            public override void Flush()
            {
                throw new NotSupportedException();
            }

            public override void Close()
            {
                // Only the file handle is closed; the replicator's weak reference entry is removed
                // once the stream has been collected.
                fileStream.Close();
            }
        }

        /// <summary>
        ///     Download Sources (internal) 
        /// </summary>
        internal class DownloadSource
        {
            /// <summary>
            /// Token passed as the channel argument when content is requested from this peer.
            /// </summary>
            internal Guid sourceId;

            internal PrimaryServerClient peer;
        }
    }
}
