/*
 * Abstract file type plus the copy policies used by CopyTo. Subclasses supply size, timestamp and
 * raw stream read and write. The text helpers wrap those streams, and Open chooses a local or HTTP
 * file by the scheme of the parsed path.
 */
using System;
using System.Net;

namespace Galdezo.Vfs
{
	public enum CopyPolicy
	{
		Always,
		Newer,
		Different,
		Exists,
		DoesNotExist
	}

	public abstract class VfsFile : VfsEntry
	{
		public abstract long Size { get; }
		public abstract System.DateTime LastModified { get; }

        public abstract System.IO.Stream Read();
        public abstract void Write(System.IO.Stream s);

        protected VfsFile(NetworkCredential credentials) : base(credentials) { }

		/// <summary>
		/// Newer gives true if the target exists and is not older. Different gives true if the
		/// target exists, the timestamps are equal and the sizes match, where -1 on either side
		/// counts as a match. Exists gives true if the target is missing, DoesNotExist gives true
		/// if it exists, and Always gives false.
		/// </summary>
		internal bool InternalCompare(VfsFile target, CopyPolicy policy)
		{
			switch(policy)
			{
				case CopyPolicy.Newer: return target.Exists ? target.LastModified >= this.LastModified : false;
				case CopyPolicy.Different: return target.Exists ? (this.Size == -1 || target.Size == -1 || this.Size == target.Size) && this.LastModified == target.LastModified : false;
				case CopyPolicy.Exists: return !target.Exists;
				case CopyPolicy.DoesNotExist: return target.Exists;
				default: return false;
			}
		}

        public string ReadText()
        {
            System.Text.Encoding encoding = System.Text.Encoding.ASCII;
            return ReadText(ref encoding);
        }
        /// <summary>
        /// Uses the given encoding unless a byte order mark overrides it, and returns the encoding
        /// the reader settled on through the ref parameter. The parameterless overload starts from
        /// ASCII.
        /// </summary>
        public string ReadText(ref System.Text.Encoding encoding)
        {
            using (System.IO.StreamReader reader = new System.IO.StreamReader(Read(), encoding, true))
            {
                var text = reader.ReadToEnd();
                encoding = reader.CurrentEncoding;

                return text;
            }
        }
        public void WriteText(string text, System.Text.Encoding encoding)
        {
            // The text is buffered in memory and rewound before Write receives it. The buffer is
            // disposed with the writer, so Write must finish reading before it returns.
            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(new System.IO.MemoryStream(), encoding))
            {
                writer.Write(text);
                writer.Flush();
                writer.BaseStream.Position = 0;

                Write(writer.BaseStream);
            }
        }

        public static VfsFile Open(Uri uri, System.Net.NetworkCredential credentials = null) => Open(uri.IsFile ? uri.LocalPath : uri.AbsoluteUri, credentials);

        public static VfsFile Open(string path, System.Net.NetworkCredential credentials = null)
        {
            Uri uri = ParseUri(path);

            if (credentials == null)
                credentials = ExtractCredential(uri);

            if (uri.Scheme == Uri.UriSchemeFile)
                return new LocalFile(uri.LocalPath, credentials);
            else if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                return new HttpFile(uri, credentials);

            throw new NotSupportedException();
        }

        public static Uri ParseUri(string path) => VfsEntry.ParseUri(path, false);
    }
}
