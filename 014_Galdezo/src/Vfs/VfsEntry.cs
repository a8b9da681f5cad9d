/*
 * Base class for virtual file system entries. It holds the credentials that subclasses pass in and
 * provides static helpers that files and directories share. ParseUri turns local, rooted or UNC
 * paths into file URIs so that a scheme can choose an implementation. ExtractCredential reads a
 * user name and password from a URI's user info. Open tries a file first and then a directory, and
 * IsMatch gives wildcard matching for listing patterns.
 */
using System;
using System.Net;

namespace Galdezo.Vfs
{
	public abstract class VfsEntry : IDisposable
	{
		public abstract string Name { get; }
		public abstract VfsDirectory Parent { get; }
		public abstract string FullName { get; }
		public abstract bool Exists { get; }
		public abstract void Delete();
		public abstract bool Native { get; }
		public abstract Uri Path { get; }

		public abstract void MoveTo(VfsEntry target, bool overwrite = false);
		public abstract void CopyTo(VfsEntry target, CopyPolicy policy = CopyPolicy.Always);

        public abstract void Refresh();

        protected bool disposed;

        protected VfsEntry(NetworkCredential credentials)
        {
            this.Credential = credentials;
        }

        protected internal NetworkCredential Credential { get; private set; }

        /// <summary>
        /// Splits the user info at the first colon and unescapes both halves, so "bob:p%40ss" gives
        /// user "bob" and password "p@ss". Without a colon, the whole text is the user name and the
        /// password is empty. Without user info, the result is null.
        /// </summary>
        public static System.Net.NetworkCredential ExtractCredential(System.Uri uri)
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

        /// <summary>
        /// Matches UNC form: two backslashes, a server name with no backslash, one backslash, then
        /// at least one more character.
        /// </summary>
        internal static System.Text.RegularExpressions.Regex UNC_PATH_EXPRESSION = new System.Text.RegularExpressions.Regex(@"^\\\\[^\\]+\\(.+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Adds a file scheme prefix to paths that lack one, using different rules on Windows and
        /// other platforms. When directory is true, it makes sure the path ends with a separator.
        /// </summary>
        public static Uri ParseUri(string path, bool directory = false)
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

            // A path still in UNC form at this point has its backslashes turned into forward
            // slashes before it reaches Uri.
            path = UNC_PATH_EXPRESSION.IsMatch(path) ? path.Replace('\\', '/') : path;

            try
            {
                return new Uri(path);
            }
            catch (UriFormatException)
            {
                // Uri format errors are rethrown as SystemException with the processed path in the
                // message.
                throw new SystemException(string.Format("The path '{0}' is invalid.", path));
            }
        }

        /// <summary>
        /// Resolves name against FullName with Uri's relative rules, so a base without a trailing
        /// separator has its last segment replaced. File results come back as a local path and
        /// others as an absolute URI.
        /// </summary>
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
        public static string GetFileNameWithoutExtension(string name)
        {
            return System.IO.Path.GetFileNameWithoutExtension(name);
        }

        public static bool IsNative(string path)
        {
            try
            {
                // A path that ParseUri rejects also falls through to true.
                return ParseUri(path).Scheme == Uri.UriSchemeFile;
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// The file probe runs first, so a path that exists as a file is never opened as a
        /// directory. If neither exists, FileNotFoundException is thrown.
        /// </summary>
        public static VfsEntry Open(string path, System.Net.NetworkCredential credentials = null)
        {
            VfsFile file = VfsFile.Open(path, credentials);
            if (file.Exists) return file;

            VfsEntry entry = VfsDirectory.Open(path, credentials);
            if (entry.Exists) return entry;

            throw new System.IO.FileNotFoundException();
        }

		public static bool IsMatch(string name, string pattern)
		{
            // Regex.Escape turns * and ? into \* and \?, which are then replaced by .* and .
            // inside an anchored, case-sensitive pattern, so "*.txt" becomes ^.*\.txt$. A plain
            // "*" matches without building a regex.
            return pattern == "*" || System.Text.RegularExpressions.Regex.IsMatch(name, "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
		}

        protected virtual void Dispose(bool disposing)
        {
            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
