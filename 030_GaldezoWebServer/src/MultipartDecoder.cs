/*
 * Splits a multipart body read from an underlying stream into its parts, exposing each part's
 * headers and then its body through this same Stream. NextAsync scans line by line for a
 * dash-prefixed boundary line, learning the boundary from the first one if none was given, and
 * then collects the part's header lines. Read or ReadAsync then return body bytes until the
 * CRLF-prefixed delimiter is found, after which they return 0. The line reader and the body
 * readers share one 81920-byte buffer, its valid-byte count and one cursor, so callers alternate
 * NextAsync with reading the body to 0.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Galdezo.WebServer
{
    public sealed class MultipartDecoder : Stream
    {
        /// <summary>
        /// Number of valid bytes at the start of buffer; bytes past this count are stale.
        /// </summary>
        private int bytesAvail;
        /// <summary>
        /// Cursor into buffer shared by ReadLineAsync and the body readers, so each resumes where
        /// the other stopped.
        /// </summary>
        private int boundryPos;
        /// <summary>
        /// Delimiter bytes searched for in the body; it is kept shorter than buffer, so a partial
        /// match carried across a refill always fits.
        /// </summary>
        private byte[] boundry;
        private int boundryMatch; // So far matched boundry characters
        private readonly Stream stream;
        /// <summary>
        /// Set once a body reader matches the delimiter, making further reads return 0 until
        /// NextAsync clears it.
        /// </summary>
        private bool done;
        readonly WebHeaderCollection headers = new WebHeaderCollection();
        readonly byte[] buffer = new byte[81920];

        /// <summary>
        /// Drops the four-byte CRLF-and-dashes prefix that NextAsync puts in front of a boundary it
        /// learns.
        /// </summary>
        public string Boundry => Encoding.ASCII.GetString(boundry, 4, boundry.Length - 4);

        /// <summary>
        /// Reads the name parameter of the current part's Content-Disposition header, or null when
        /// the part has no such header.
        /// </summary>
        public string Name
        {
            get
            {
                var dispositon = headers["Content-Disposition"];
                if (string.IsNullOrEmpty(dispositon)) return null;
                var cd = new ContentDisposition(dispositon);
                return cd.Parameters["name"];
            }
        }

        public string Filename
        {
            get
            {
                var dispositon = headers["Content-Disposition"];
                if (string.IsNullOrEmpty(dispositon)) return null;
                var cd = new ContentDisposition(dispositon);
                return cd.FileName;
            }
        }

        public string ContentType => headers["Content-Type"];

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => throw new NotImplementedException();

        public override long Position
        {
            get => 0;
            set => throw new NotImplementedException();
        }
        
        /// <summary>
        /// The same collection that NextAsync clears and refills, so its contents change with the
        /// next part.
        /// </summary>
        public NameValueCollection Headers => headers;

        public MultipartDecoder(Stream stream)
        {
            boundry = null;
            this.stream = stream;
        }

        /// <summary>
        /// Prefixes the boundary with two dashes; the length check keeps it shorter than the
        /// buffer.
        /// </summary>
        public MultipartDecoder(string boundry, Stream stream)
        {
            this.boundry = Encoding.ASCII.GetBytes("--" + boundry);
            if (this.boundry.Length >= buffer.Length)
                throw new ArgumentException("Boundry too long", nameof(boundry));
            this.stream = stream;
        }

        /// <summary>
        /// Returns false at end of input, on a lone "--" line, on a dash-prefixed line that differs
        /// from the known boundary, or when the header text grows past the buffer size. Lines not
        /// starting with "--" are skipped, such as the blank line left by the CRLF at which a body
        /// reader stopped.
        /// </summary>
        public async Task<bool> NextAsync()
        {
            done = false;
            headers.Clear();
            //Read header
            while (true)
            {
                var line = await ReadLineAsync().ConfigureAwait(false);

                if (line == null) //End of reading data
                    return false;

                if (!line.StartsWith("--")) //Not a valid boundry
                    continue;

                if (line == "--") //No more data
                    return false;

                // The first dash line fixes the boundary for all later parts.
                if (boundry == null)
                {
                    boundry = Encoding.ASCII.GetBytes("\r\n--" + line);
                    if (boundry.Length >= buffer.Length)
                        return false;
                    break;
                }
                else
                {
                    if (string.Equals(Encoding.ASCII.GetString(boundry), "\r\n--" + line,
                        StringComparison.Ordinal))
                        break;

                    return false;
                }
            }

            //Read headers
            var headerLength = 0;
            while (true)
            {
                var line = await ReadLineAsync().ConfigureAwait(false);
                // An empty line ends the header block; null at end of input ends it too, and true
                // is still returned.
                if (string.IsNullOrEmpty(line)) break;
                // Only characters are summed, not line ends, so the cap applies to header text at
                // 81920 characters.
                headerLength += line.Length;
                if (headerLength > buffer.Length)
                    return false;
                headers.Add(line);
            }

            return true;
        }

        /// <summary>
        /// Appends stream data after the valid bytes and reports false only when the stream is at
        /// its end and nothing is buffered.
        /// </summary>
        private bool Fill()
        {
            var read = stream.Read(buffer, bytesAvail, buffer.Length - bytesAvail);
            if (read == 0 && bytesAvail == 0) return false;
            bytesAvail += read;
            return true;
        }

        private async Task<bool> FillAsync()
        {
            var read = await stream.ReadAsync(buffer, bytesAvail, buffer.Length - bytesAvail).ConfigureAwait(false);
            if (read == 0 && bytesAvail == 0) return false;
            bytesAvail += read;
            return true;
        }

        /// <summary>
        /// Moves the bytes from index bytesToStore up to bytesAvail to the front and makes their
        /// count the new bytesAvail; e.g. with bytesAvail 10 and bytesToStore 7, three bytes end up
        /// at 0..2.
        /// </summary>
        private void Shift(int bytesToStore)
        {
            int len = bytesAvail - bytesToStore;

            if (len == 0)
            {
                bytesAvail = 0;
                return;
            }
            var src = bytesToStore;
            for (int i = 0; i < len; ++i)
                buffer[i] = buffer[src++];
            bytesAvail = len;
        }

        /// <summary>
        /// Reads from the cursor up to a LF, skipping every CR and mapping each byte to one char,
        /// so text is not UTF-8 decoded. Returns "" for a blank line, and null at end of input,
        /// discarding any partial last line, or once a line passes 81920 characters.
        /// </summary>
        private async Task<string> ReadLineAsync()
        {
            var sb = new StringBuilder();

            while (true)
            {

                //Read more data in to buffer if available
                if (boundryPos >= bytesAvail)
                {
                    // The cursor has consumed every valid byte here, so the shift empties the
                    // buffer before the refill.
                    Shift(boundryPos);
                    if (!await FillAsync().ConfigureAwait(false))
                    {
                        return null;
                    }
                    boundryPos = 0;
                }
                //Read the character at boundry position
                var c = buffer[boundryPos++];

                //Ignore CRs
                if (c == '\r') continue;
                //LF found, rest is in buffer
                if (c == '\n')
                {
                    return sb.Length > 0 ? sb.ToString() : "";
                }

                //Lines longer than the read buffer are not accepted
                if (sb.Length >= buffer.Length)
                    return null;

                //Add to result
                sb.Append((char)c);
            }
        }

        public override void Flush()
        {
            throw new NotImplementedException();
        }

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException();
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Copies body bytes until count is met, input ends or the whole delimiter is matched; it
        /// needs a known boundary, so with the stream-only constructor NextAsync must succeed
        /// first. Bytes that may start the delimiter are held back until a mismatch or a full match
        /// decides them.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (done) return 0;
            var res = 0;

            while (count > res)
            {
                if (boundryPos >= bytesAvail)
                {
                    // Keeps only the bytes of a partial delimiter match, moved to the front, so a
                    // delimiter split across two refills still matches; scanning resumes just
                    // after them.
                    Shift(bytesAvail - boundryMatch);
                    if (!Fill())
                        break;
                    boundryPos = boundryMatch;
                }

                var b = this.buffer[boundryPos++];

                // see if its a boundry
                if (b == boundry[boundryMatch])
                {
                    if (++boundryMatch != boundry.Length)
                        continue;
                    // Rewinds the cursor to the delimiter's first byte so NextAsync reads the
                    // boundary line starting from its CRLF.
                    boundryPos -= boundryMatch;
                    boundryMatch = 0;
                    done = true;
                    break;
                }

                // After a partial match fails, only its first byte is certainly body, so it is
                // emitted and scanning restarts at the byte after it. Example: delimiter "\r\n--x"
                // and data "\r\n-a" match three bytes, fail on 'a', emit '\r' and resume at '\n'.
                if (boundryMatch > 0)
                {
                    buffer[offset + res++] = boundry[0];
                    boundryPos = boundryPos - 1 - (boundryMatch - 1);
                    boundryMatch = 0;
                }
                else
                    buffer[offset + res++] = b;
            }

            return res;
        }

        /// <summary>
        /// Same scan and shared state as Read, refilling through FillAsync.
        /// </summary>
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            if (done) return 0;
            var res = 0;

            while (count > res)
            {
                if (boundryPos >= bytesAvail)
                {
                    Shift(bytesAvail - boundryMatch);
                    if (!await FillAsync().ConfigureAwait(false))
                        break;
                    boundryPos = boundryMatch;
                }

                var b = this.buffer[boundryPos++];
                // see if its a boundry
                if (b == boundry[boundryMatch])
                {
                    if (++boundryMatch != boundry.Length)
                        continue;
                    boundryPos -= boundryMatch;
                    boundryMatch = 0;
                    done = true;
                    break;
                }

                if (boundryMatch > 0)
                {
                    buffer[offset + res++] = boundry[0];
                    boundryPos = boundryPos - 1 - (boundryMatch - 1);
                    boundryMatch = 0;
                }
                else
                    buffer[offset + res++] = b;
            }

            return res;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotImplementedException();
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }
    }
}
