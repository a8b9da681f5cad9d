/*
 * Presents a web server's HTML listing page as a read-only virtual directory. Construction calls
 * Refresh, which downloads the page at the URL and keeps each link target matched by the anchor
 * pattern in _files. GetFiles, GetDirectories and GetEntries then filter that cached list without
 * another request for this page, resolve each name against this URL and build child entries that
 * fetch their own data as they are constructed. Create, MoveTo and Delete throw
 * NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace Galdezo.Vfs
{
	public class HttpDirectory : VfsDirectory
	{
		private readonly List<string> _files = new List<string>();
		/// <summary>
		/// Matches anchors written exactly as &lt;a href="..."&gt; whose target ends in a dot and a
		/// run of letters or hyphens; for example &lt;a href="a.zip"&gt; captures a.zip.
		/// </summary>
		private static readonly Regex[] _regexes = new Regex[1] { new Regex("\\<a href=\"([^\"]+\\.[a-zA-Z\\-]+)\"\\>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant) };
		private readonly Uri _path;
		/// <summary>
		/// Name of this directory
		/// </summary>
		public override string Name
		{
			get
			{
				string url = _path.AbsoluteUri;
				return System.IO.Path.GetFileName(url.EndsWith("/") ? url.Substring(0, url.Length - 1) : url);
			}
		}

		/// <summary>
		/// Full path to this folder
		/// </summary>
		public override string FullName
		{
			get
			{
				return _path.GetComponents(UriComponents.AbsoluteUri, UriFormat.UriEscaped);
			}
		}

		/// <summary>
		/// Gets if the path exists
		/// </summary>
		public override bool Exists
		{
			get
			{
				return true;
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
		/// Returns the path
		/// </summary>
		public override Uri Path
		{
			get
			{
				return _path;
			}
		}

		internal HttpDirectory(Uri url, NetworkCredential credential = null)
			: base(credential)
		{
			_path = url;
			// Refresh issues a GET here, so constructing a directory blocks on the network and
			// throws if the request fails.
			Refresh();
		}

		public override void Create()
		{
			throw new NotImplementedException();
		}

		public override IEnumerable<VfsFile> GetFiles(string search, VfsSearchFlags flags)
		{
			foreach (string file in _files)
			{
				// Names ending in the j.cz value are left out; each remaining match becomes an
				// HttpFile, whose constructor sends its own HEAD request.
				if (!file.EndsWith(j.cz("", 59176)) && VfsEntry.IsMatch(file, search))
				{
					yield return new HttpFile(new Uri(_path, file), base.Credential);
				}
			}
		}

		public override IEnumerable<VfsDirectory> GetDirectories(string search, VfsSearchFlags flags)
		{
			foreach (string file in _files)
			{
				if (file.EndsWith("/") && VfsEntry.IsMatch(file, search))
				{
					// Each child directory's constructor downloads its own listing, so enumeration
					// costs one request per match.
					yield return new HttpDirectory(new Uri(_path, file), base.Credential);
				}
			}
		}

		public override IEnumerable<VfsEntry> GetEntries(string search, VfsSearchFlags flags)
		{
			foreach (string file in _files)
			{
				if (!VfsEntry.IsMatch(file, search))
				{
					continue;
				}
				// A trailing slash alone decides between directory and file here.
				if (file.EndsWith("/"))
				{
					yield return new HttpDirectory(new Uri(_path, file), base.Credential);
				}
				else
				{
					yield return new HttpFile(new Uri(_path, file), base.Credential);
				}
			}
		}

		public override void MoveTo(VfsEntry target, bool overwrite)
		{
			throw new NotImplementedException();
		}

		public override VfsEntry Open(VfsEntry entry)
		{
			if (entry is VfsDirectory)
			{
				// Rebuilds the entry from its FullName, which must be an absolute URI for the Uri
				// constructor; other VfsEntry kinds throw NotSupportedException.
				return new HttpDirectory(new Uri(entry.FullName), base.Credential);
			}
			if (entry is VfsFile)
			{
				return new HttpFile(new Uri(entry.FullName), base.Credential);
			}
			throw new NotSupportedException();
		}

		public override void Delete()
		{
			throw new NotImplementedException();
		}

		public override void Refresh()
		{
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(FullName);
			req.Credentials = base.Credential;
			req.Method = "GET";
			req.AutomaticDecompression = DecompressionMethods.GZip;
			// The list is cleared before the request is sent, so a failed request leaves this
			// directory with no entries.
			_files.Clear();
			using (StreamReader reader = new StreamReader(req.GetResponse().GetResponseStream()))
			{
				string str = reader.ReadToEnd();
				Regex[] regexes = _regexes;
				foreach (Regex regEx in regexes)
				{
					MatchCollection array = regEx.Matches(str);
					foreach (Match match in array)
					{
						// Skips links to the root, the parent and the current directory, as well
						// as the literal Parent Directory.
						if (match.Groups.Count > 1 && !(match.Groups[1].Value == "/") && !(match.Groups[1].Value == "../") && !(match.Groups[1].Value == "./") && !(match.Groups[1].Value == "Parent Directory"))
						{
							_files.Add(match.Groups[1].Value);
						}
					}
				}
			}
		}
	}
}
