/*
 * Wraps a stored content record so it can be served over REST as a downloadable stream. The
 * constructor works out the MIME type, the image flag and a hex hash, and it decides whether the
 * bytes may be buffered in memory. Open is the one way to reach the bytes: it returns a prebuilt
 * buffer, downloads on every call, or downloads once under a lock and keeps the result. Read, the
 * REST stream and CreateThumbnail all go through Open, and annotations tell clients which URL to
 * read the content from.
 */
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;
using Galdezo.Server.Config;
using Galdezo.WebServer;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Mime;
using System.Security.Cryptography;

namespace Galdezo.Server.BLL
{
	public class Content : Entity<Guid, DAL.Content>, IRestStreamProvider
	{
		/// <summary>
		/// Bytes held in memory; either passed to the constructor or filled once by Open when
		/// lockObject exists.
		/// </summary>
		private byte[] buffer;
		/// <summary>
		/// Non-null only for content eligible for lazy buffering; it also serves as the lock that
		/// guards filling buffer.
		/// </summary>
		private readonly object lockObject;

		/// <summary>
		/// Gets or sets the URL, where the content can be read.
		/// </summary>
		public string MediaReadLink { get; set; }

		/// <summary>
		/// Gets a hash over the content.
		/// </summary>
		[RestProperty]
		public string Hash { get; }

		/// <summary>
		/// Gets the length of the content in bytes.
		/// </summary>
		[RestProperty]
		public long Size => data.Size;

		/// <summary>
		/// Gets the timestamp, when the content was last modified
		/// </summary>
		[RestProperty]
		public DateTime Modified => data.Modified;

		/// <summary>
		/// Gets the filename under which the content was uploaded.
		/// </summary>
		[RestProperty]
		public string Filename => data.Filename;

		/// <summary>
		/// Gets a value indicating whether the content is an image.
		/// </summary>
		public bool Image => isImage;

		/// <summary>
		/// Gets the content type (MIME) of the content.
		/// </summary>
		public string ContentType => contentType;
		private readonly bool isImage;
		private string contentType;

		DateTime IRestStreamProvider.LastModified => data.Modified;
		string IRestStreamProvider.FileName => data.Filename;
		long IRestStreamProvider.Length => data.Size;
		/// <summary>
		/// Compression is allowed only up to 1 MiB (1048576 bytes).
		/// </summary>
		bool IRestStreamProvider.AllowCompression => data.Size <= 1048576;
		bool IRestStreamProvider.PreventCaching => false;
		
		public override IEntity Parent => Database.System;
		internal Guid DatabaseSystemId => Database.System.ID;

		internal Content( DAL.Content c )
			: this( c, null )
		{
		}

		/// <summary>
		/// Shares the same record and the same buffer array as the source instance.
		/// </summary>
		internal Content( Content c )
			: this( c.data, c.buffer )
		{
		}

		internal Content( DAL.Content c, byte[] data )
			: base( c )
		{
			contentType = contentType = MimeTypes.GetMime( c.Filename ).Type;
			isImage = c.Filename != null && Contents.IsImage( Path.GetExtension( c.Filename ) );
			// Hash bytes {0xAB, 0x01} become "AB-01" from BitConverter, then "AB01" after removing
			// the dashes.
			Hash = c.Hash != null ? BitConverter.ToString( c.Hash ).Replace( @"-", "" ) : null;
			// Buffering applies only when no bytes were supplied, the content cache is configured
			// on, and the size is at most 1 MiB.
			lockObject = data == null && Configuration.Contents.Cache && c.Size <= 1048576 ? new object() : null;
			buffer = data;
		}

		protected internal override bool IsAuthorized( EnvironmentContext environment, string action )
		{
			// Edit and Delete are always refused here, whatever the base rules would allow.
			if( action.Equals( Access.Edit ) || action.Equals( Access.Delete ) )
				return false;

			return base.IsAuthorized( environment, action );
		}

		protected override IEnumerable<IRestAnnotation> GetAnnotations( RestRequestContext request )
		{
			if( MediaReadLink != null )
			{
				// With MediaReadLink "m" and token "abc", the link is "m?t=abc"; without a token
				// it is just "m".
				yield return new RestStringAnnotation( RestRel.Read, MediaReadLink + ( request.Session is EnvironmentContext session && session.ContentToken != null ? ( @"?t=" + session.ContentToken ) : @"" ) );
			}
			else if( Database.Storage.DirectAccess == DirectStorageAccess.Server || Database.Storage.DirectAccess == DirectStorageAccess.All )
			{
				// Used when direct storage access covers the server; the storage supplies the path
				// from the content id.
				yield return new RestStringAnnotation( RestRel.Read, Database.Storage.GetDirectAccessPath( data.ID ) );
			}
			else
			{
				// Fallback link "_download/content/{id}/", followed by "?t=token" when the session
				// has a content token.
				yield return new RestStringAnnotation( RestRel.Read, @"_download/content/" + data.ID + @"/" + ( request.Session is EnvironmentContext session2 && session2.ContentToken != null ? ( @"?t=" + session2.ContentToken ) : @"" ) );
			}

			// The read link always comes first, followed by the base annotations.
			foreach( var a in base.GetAnnotations( request ) )
				yield return a;
		}

		bool IRestStreamProvider.IsInline( RestRequestContext rest )
		{
			// A missing disposition means inline, and so does any value other than "attachment"
			// (compared ignoring case).
			switch( rest.Query[ "disposition" ] )
			{
				case null:
					return true;

				default:
					return !string.Equals( rest.Query[ "disposition" ], "attachment", StringComparison.OrdinalIgnoreCase );
			}
		}

		public Stream Open()
		{
			// Reads the field once so the null check and the returned stream use the same array.
			byte[] b = buffer;

			if( b != null )
				return new MemoryStream( b, 0, b.Length, false, true );

			if( lockObject == null )
				return Contents.Download( data.ID );

			lock( lockObject )
			{
				// Checked again inside the lock because another thread may have filled buffer
				// while this one waited.
				if( buffer == null )
				{
					// Empty content skips the download entirely.
					if( data.Size == 0 )
					{
						b = new byte[ 0 ];
					}
					else
					{
						using( var stream = Contents.Download( data.ID ) )
						{
							// A length mismatch throws before anything is stored, so buffer is
							// assigned only after a complete, size-matched copy.
							if( stream.Length != data.Size )
								throw new FileLoadException();

							b = new byte[ data.Size ];
							using( var m = new MemoryStream( b ) )
								stream.CopyTo( m );
						}
					}

					buffer = b;
				}
				else
				{
					b = buffer;
				}
			}

			return new MemoryStream( b, 0, b.Length, false, true );
		}

		internal byte[] Read()
		{
			using( var stream = Open() )
			{
				switch( stream )
				{
					// ToArray returns a copy, so callers never receive the cached array itself.
					case MemoryStream m: return m.ToArray();

					default:
						using( var copy = new MemoryStream() )
						{
							stream.CopyTo( copy );
							return copy.ToArray();
						}
				}
			}
		}

		Stream IRestStreamProvider.GetStream( RestRequestContext rest ) => Open();

		public Content CreateThumbnail( int width, int height )
		{
			Content thumbnail = null;

			// Only content up to 16 MiB is resized; anything larger returns null.
			if( Size <= 16777216 )
			{
				using( var resized = new MemoryStream() )
				{
					Contents.ResizeImage( Open(), resized, width, height );
					byte[] hash;

					using( var hashProvider = SHA256.Create() )
					{
						// Rewinds so the hash covers the resized output from its first byte.
						resized.Position = 0;
						hash = hashProvider.ComputeHash( resized );
					}

					resized.Position = 0;
					// The thumbnail keeps this content's ID and Modified time, takes the name
					// thumb.png and a SHA-256 hash, and carries its bytes in memory.
					thumbnail = new Content( new DAL.Content( ID ) { Filename = @"thumb.png", Modified = Modified, Hash = hash, Size = resized.Length }, resized.ToArray() );
				}
			}

			return thumbnail;
		}
	}
}
