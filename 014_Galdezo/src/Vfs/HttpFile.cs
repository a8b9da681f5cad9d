/*
 * Represents a single file on a web server as a read-only virtual file. Construction calls
 * Refresh, which sends a HEAD request and records the Last-Modified time and any file name from
 * Content-Disposition. Read opens a fresh GET and returns the response stream, and CopyTo pipes
 * that stream into a target VfsFile's Write. Moving, deleting and writing throw
 * NotSupportedException, and Exists returns false.
 */
using System;
using System.IO;
using System.Net;

namespace Galdezo.Vfs
{
    /// <summary>
    /// A HttpFile VfsEntry
    /// </summary>
    public class HttpFile : VfsFile
    {
        private readonly Uri _path;
        /// <summary>
        /// Set only when Content-Disposition carries a filename; otherwise Name falls back to the
        /// last URL path segment.
        /// </summary>
        private string _name;

        /// <summary>
        /// Refresh sets this to -1, and no other code in the class changes it.
        /// </summary>
        private long _size;

        /// <summary>
        /// Stays at DateTime.MinValue when the server sends no Last-Modified header.
        /// </summary>
        private DateTime _lastModified;

        /// <summary>
        /// Returns name of this file
        /// </summary>
        public override string Name
        {
            get
            {
                return _name ?? System.IO.Path.GetFileName(_path.AbsolutePath);
            }
        }

        /// <summary>
        /// Gets the full path to this file
        /// </summary>
        public override string FullName
        {
            get
            {
                return _path.GetComponents(UriComponents.AbsoluteUri, UriFormat.UriEscaped);
            }
        }

        /// <summary>
        /// Returns if this file exists
        /// </summary>
        public override bool Exists
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the parent folder or null
        /// </summary>
        public override VfsDirectory Parent
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Gets if this is native or not, non native VFS entries will be deleted on file system flush
        /// </summary>
        public override bool Native
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the LastModified DateTime
        /// </summary>
        public override DateTime LastModified
        {
            get
            {
                return _lastModified;
            }
        }

        /// <summary>
        /// Returns the size of this file
        /// </summary>
        public override long Size
        {
            get
            {
                return _size;
            }
        }

        /// <summary>
        /// Returns the path to this file
        /// </summary>
        public override Uri Path
        {
            get
            {
                return _path;
            }
        }

        internal HttpFile(Uri path, NetworkCredential credential = null)
            : base(credential)
        {
            _path = path;
            // The constructor blocks on a HEAD request and throws if that request fails.
            Refresh();
        }

        public override void MoveTo(VfsEntry target, bool overwrite)
        {
            throw new NotSupportedException();
        }

        public override void CopyTo(VfsEntry target, CopyPolicy policy)
        {
            // When InternalCompare returns true for this policy, the copy ends with nothing
            // written.
            if (target is VfsFile && InternalCompare((VfsFile)target, policy))
            {
                return;
            }
            if (target is VfsFile)
            {
                // An existing target is deleted before the new content is written.
                if (target.Exists)
                {
                    target.Delete();
                }
                // The response stream is disposed once Write returns, which also closes the
                // underlying response.
                using (Stream stream = Read())
                {
                    (target as VfsFile).Write(stream);
                }
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        public override void Delete()
        {
            throw new NotSupportedException();
        }

        public override Stream Read()
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_path.ToString());
            req.Credentials = base.Credential;
            req.AutomaticDecompression = DecompressionMethods.GZip;
            // The caller owns the returned stream and must dispose it, because the WebResponse is
            // reachable only through it.
            return req.GetResponse().GetResponseStream();
        }

        public override void Write(Stream input)
        {
            throw new NotSupportedException();
        }

        public override void Refresh()
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_path.ToString());
            req.Credentials = base.Credential;
            req.AutomaticDecompression = DecompressionMethods.GZip;
            // HEAD returns only headers, so metadata is read without downloading the body.
            req.Method = "HEAD";
            WebResponse response = req.GetResponse();
            _size = -1L;
            if (response.Headers[HttpResponseHeader.LastModified] != null)
            {
                // DateTime.Parse uses the current culture and converts an HTTP date marked GMT to
                // local time; a malformed value throws FormatException.
                _lastModified = DateTime.Parse(response.Headers[HttpResponseHeader.LastModified]);
            }
            if (response.Headers["Content-Disposition"] != null)
            {
                // Takes everything after the last filename= and strips all double quotes; for
                // example attachment; filename="a.zip" gives a.zip.
                int pos = response.Headers["Content-Disposition"].LastIndexOf("filename=", StringComparison.OrdinalIgnoreCase);
                if (pos != -1)
                {
                    _name = response.Headers["Content-Disposition"].Substring(pos + "filename=".Length).Replace("\"", "");
                }
            }
            // Closing the response releases its connection.
            response.Close();
        }
    }
}
