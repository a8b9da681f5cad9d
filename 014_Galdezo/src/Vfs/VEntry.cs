using System;
using System.Net;

namespace Galdezo.VFS
{
	public abstract class VEntry
	{
		public abstract string Name { get; }
		public abstract VDirectory Parent { get; }
		public abstract string FullName { get; }
		public abstract bool Exists { get; }
		public abstract void Delete();
		public abstract bool Native { get; }

		public abstract void MoveTo(VEntry target, bool overwrite = false);
		public abstract void CopyTo(VEntry target, CopyPolicy policy = CopyPolicy.Always);

        public abstract void Refresh();

        internal VEntry(NetworkCredential credentials)
        {
            this.Credentials = credentials;
        }

        internal NetworkCredential Credentials { get; private set; }

        internal static System.Net.NetworkCredential GetCredentials(System.Uri uri)
        {
            if (uri.UserInfo == null || uri.UserInfo.Length == 0)
                return null;

            string username = uri.UserInfo;
            string password = "";

            int idx = username.IndexOf(':');
            if (idx != -1)
            {
                password = Uri.UnescapeDataString(username.Substring(idx + 1));
                username = Uri.UnescapeDataString(username.Substring(0, idx));
            }
            else
            {
                username = Uri.UnescapeDataString(username);
            }

            return new NetworkCredential(username, password);
        }

        internal static System.Text.RegularExpressions.Regex UNC_PATH_EXPRESSION = new System.Text.RegularExpressions.Regex(@"^\\\\[^\\]+\\(.+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        internal static Uri PreprocessUri(string path, bool directory = false)
        {
            // Preprocess the path to formulate a proper uri
            if(Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // Make sure the path is rooted
                if (path.Length > 0 && path[0] == '/')
                    path = "file:///" + path;
            }
            else
            {
                // UNC paths
                if (path.Length > 1 && path[0] == '\\' && path[1] == '\\')
                    path = "file://" + path.Substring(2);

                else if (path.Length > 0 && path[0] != '/' && !UNC_PATH_EXPRESSION.IsMatch(path))
                    path = "file:///" + path;
            }

            // Path must be a directory, add a directory seperator
            if (directory && !path.EndsWith("/") && !path.EndsWith("\\"))
                path += '/';

            path = UNC_PATH_EXPRESSION.IsMatch(path) ? path.Replace('\\', '/') : path;

            try
            {
                return new Uri(path);
            }
            catch (UriFormatException)
            {
                throw new SystemException(string.Format("The path '{0}' is invalid.", path));
            }
        }

        public string Combine(string name)
        {
            Uri uri = new Uri(new Uri(FullName), name);
            if (uri.Scheme == Uri.UriSchemeFile)
                return uri.LocalPath;
            return uri.AbsoluteUri;
        }


        public static string GetFileName(string name)
        {
            return System.IO.Path.GetFileName(name);
        }
        public static string GetDirectoryName(string name)
        {
            return System.IO.Path.GetDirectoryName(name);
        }

        public static bool IsNative(string path)
        {
            try
            {
                return PreprocessUri(path).Scheme == Uri.UriSchemeFile;
            }
            catch
            {
            }

            return true;
        }

        public static VEntry Open(string path, System.Net.NetworkCredential credentials = null)
        {
            VFile file = VFile.Open(path, credentials);
            if (file.Exists) return file;

            VEntry entry = VDirectory.Open(path, credentials);
            if (entry.Exists) return entry;

            throw new System.IO.FileNotFoundException();
        }

		internal static bool WildcardCompare(string name, string pattern)
		{
            return pattern == "*" || System.Text.RegularExpressions.Regex.IsMatch(name, "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
		}
    }
}
