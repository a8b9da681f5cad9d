using System;
using System.Net;

namespace Galdezo.VFS
{
	public enum CopyPolicy
	{
		Always,
		Newer,
		Different,
		Exists,
		DoesNotExist
	}

	public abstract class VFile : VEntry
	{
		public abstract long Size { get; }
		public abstract System.DateTime LastModified { get; }

        internal abstract System.IO.Stream GetStream();
        internal abstract void SetStream(System.IO.Stream s);

        internal VFile(NetworkCredential credentials) : base(credentials) { }

		internal bool InternalCompare(VFile target, CopyPolicy policy)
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
        public string ReadText(ref System.Text.Encoding encoding)
        {
            using (System.IO.StreamReader reader = new System.IO.StreamReader(GetStream(), encoding, true))
            {
                var text = reader.ReadToEnd();
                encoding = reader.CurrentEncoding;

                return text;
            }
        }
        public void WriteText(string text, System.Text.Encoding encoding)
        {
            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(new System.IO.MemoryStream(), encoding))
            {
                writer.Write(text);
                writer.Flush();
                writer.BaseStream.Position = 0;

                SetStream(writer.BaseStream);
            }
        }

        public static VFile Open(string path, System.Net.NetworkCredential credentials = null)
        {
            Uri uri = PreprocessUri(path);

            if (credentials == null)
                credentials = GetCredentials(uri);

            if (uri.Scheme == Uri.UriSchemeFile)
                return new VLocalFile(uri.LocalPath, credentials);
            else if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                return new VHttpFile(uri, credentials);

            throw new NotSupportedException();
        }
    }
}
