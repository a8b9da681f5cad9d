/*
 * Maps file extensions to content types, each with cache, compress and template flags. A fixed
 * table that ignores case and is keyed by the dotted extension is the source for everything else.
 * The static constructor builds the set of compressable type names from it. Lookups by path,
 * extension or type read that table or the set, and fall back to application/octet-stream.
 */
using System.Collections.Generic;
using System;
using System.IO;

namespace Galdezo.WebServer
{
	public sealed class MimeType
	{
		private readonly string _type;
		private readonly bool _compressable;
		private readonly bool _cacheable;
		private readonly bool _template;
		
		public string Type { get => _type; }
		
		public bool Compressable { get => _compressable; }

		public bool Cacheable { get => _cacheable; }

		public bool Template { get => _template; }

		/// <summary>
		/// The parameter order is cache, compress, template, so ("image/jpeg", true, false) is
		/// cacheable but not compressable.
		/// </summary>
		public MimeType (string type, bool cache = false, bool compress = false, bool template = false)
		{
			_type = type;
			_cacheable = cache;
			_compressable = compress;
			_template = template;
		}
	}
	
	public static class MimeTypes
	{
		private static readonly MimeType _default = new MimeType("application/octet-stream");

		private static readonly HashSet<string> _compressableMimeTypes;
		
		/// <summary>
		/// Keys include the leading dot to match Path.GetExtension output, and several extensions
		/// share one type: ".htm", ".html" and ".tml" all give text/html.
		/// </summary>
		private static readonly Dictionary<string, MimeType> DefaultMimeTypes = new Dictionary<string, MimeType>(StringComparer.OrdinalIgnoreCase)
		{
			// Image types
			{ ".png",   new MimeType ("image/png",       true,  true) },
			{ ".svg",   new MimeType ("image/svg+xml",   true,  true) },
			{ ".gif",   new MimeType ("image/gif",       true,  true) },

			// Pdf
			{ ".pdf",   new MimeType ("application/pdf", false, false) },

			// Text
			{ ".txt",   new MimeType ("text/plain",      false, false) },

			// Web types
			{ ".css",   new MimeType ("text/css",        true,  true) },
			{ ".htm",   new MimeType ("text/html",       false, false) },
			{ ".html",  new MimeType ("text/html",       false, false) },
			{ ".xml",   new MimeType ("text/xml",        true,  true) },
			{ ".js",    new MimeType ("application/x-javascript", true, true) },
			{ ".json",  new MimeType ("application/json", false, false) },
			{ ".map",   new MimeType ("application/json", false, false, false) },
			{ ".jpg",   new MimeType ("image/jpeg",      true,  false) },
			{ ".jpeg",  new MimeType ("image/jpeg",      true,  false) },
			{ ".webm",  new MimeType ("video/webm",      true,  false) },
			{ ".woff",  new MimeType ("application/font-woff", true, false) },
			{ ".woff2", new MimeType ("application/font-woff2", true, false) },
			{ ".tml",   new MimeType ("text/html",       false, true, true) },
			{ ".ico",   new MimeType ("image/x-icon",    true,  true) },
			{ ".sfc",   new MimeType ("application/x-snes-rom", true,  true) },
			{ ".vsh",   new MimeType ("x-shader/x-vertex", true, true) },
			{ ".fsh",   new MimeType ("x-shader/x-fragment", true, true) }
		};


		public static MimeType Default => _default;
		
		/// <summary>
		/// Static field initializers run before this body, so the table is already filled when the
		/// set is built from it.
		/// </summary>
		static MimeTypes()
		{
			_compressableMimeTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var item in DefaultMimeTypes)
			{
				if (item.Value.Compressable)
					_compressableMimeTypes.Add (item.Value.Type);
			}
		}
		
		public static bool CanCompress(string type)
		{
			// Any "text/" type counts even when its table entry is not compressable. "text/html"
			// returns true by prefix, "image/jpeg" returns false, and null returns false.
			return type != null && (_compressableMimeTypes.Contains(type) || type.StartsWith("text/", StringComparison.OrdinalIgnoreCase));
		}
		
		public static bool IsDefault(string type)
		{
			return string.Equals (_default.Type, type, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// An unknown or empty extension gives the default; a null extension makes the dictionary
		/// throw ArgumentNullException.
		/// </summary>
		public static MimeType GetMimeByExtension(string ext)
		{
			MimeType mime;
			if (!DefaultMimeTypes.TryGetValue(ext, out mime))
				mime = _default;

			return mime;
		}

		/// <summary>
		/// Returns the key of whichever matching entry the dictionary yields first, so a type
		/// shared by several extensions gives only one of them; returns null if none match.
		/// </summary>
		public static string GetExtensionByMime(string mimeType)
		{
			foreach (var item in DefaultMimeTypes)
			{
				if (string.Equals(mimeType, item.Value.Type, StringComparison.OrdinalIgnoreCase))
					return item.Key;
			}
			
			return null;
		}
		
		public static MimeType GetMime(string path)
		{
			// Path.GetExtension returns "" for a name with no extension, which falls through to
			// the default; "index.HTML" gives text/html because the keys ignore case.
			if (path == null)
				return _default;

			return GetMimeByExtension(Path.GetExtension(path));
		}		
	}
}
