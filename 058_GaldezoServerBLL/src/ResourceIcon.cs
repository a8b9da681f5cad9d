/*
 * Serves a resource's icon as a PNG stream over REST. The image is built lazily on first use of
 * Length or GetStream: the resource's icon bytes go through Contents.ResizeImage at 128 by 128 and
 * are cached. A built-in PNG, rendered once per process, stands in when the resource has no icon,
 * or when resizing yields nothing or throws. Only reads are supported; Set, Patch and Delete
 * throw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
	[RestResource]
	public class ResourceIcon : IRestEntity<string>, IRestEntity, IRestStreamProvider
	{
		private readonly string connectorId;
		private static readonly byte[] defaultIcon;
		private byte[] icon;
		private readonly Galdezo.Server.Connector.Resource data;

		public string ID => throw new NotImplementedException();

		public string ContentType => "image/png";
		public string FileName => "icon.png";
		/// <summary>
		/// Taken at construction, not when the icon is first fetched.
		/// </summary>
		public DateTime LastModified { get; }
		bool IRestStreamProvider.AllowCompression => true;
		bool IRestStreamProvider.PreventCaching => false;

		public long Length
		{
			get
			{
				Fetch();
				return icon.Length;
			}
		}

		/// <summary>
		/// Renders the built-in icon to PNG bytes once; every instance shares them as the fallback.
		/// </summary>
		static ResourceIcon()
		{
			using (MemoryStream stream = new MemoryStream())
			{
				Icons.GaldeZo.Save(stream, ImageFormat.Png);
				stream.Position = 0;
				defaultIcon = stream.ToArray();
			}
		}

		public ResourceIcon( ConnectorPull connector, Galdezo.Server.Connector.Resource data )
		{
			this.connectorId = connector.ID.ToString();
			this.data = data;
			LastModified = DateTime.UtcNow;
		}

		/// <summary>
		/// Double-checked lazy load: the unlocked test skips locking once the icon is cached, and
		/// the second test under the lock stops two threads from both resizing. The lock is taken
		/// on the shared resource record, not on this object.
		/// </summary>
		private void Fetch()
		{
			if ( icon != null )
				return;

			lock ( data )
			{
				if ( icon != null )
					return;

				try
				{
					if ( data.Icon == null )
					{
						icon = defaultIcon;
						return;
					}

					using ( MemoryStream output = new MemoryStream( data.Icon.Length ) )
					{
						using ( MemoryStream input = new MemoryStream( data.Icon ) )
						{
							Contents.ResizeImage( input, output, 128, 128 );
						}
						output.Position = 0;
						icon = output.ToArray();
					}

					if ( icon == null || icon.Length == 0 )
						icon = defaultIcon;
				}
				catch ( Exception )
				{
					// Any failure while resizing falls back to the default icon instead of failing
					// the request.
					icon = defaultIcon;
				}
			}
		}

		IEnumerable<IRestAnnotation> IRestEntity.GetAnnotations( RestRequestContext request )
		{
			// Yields one Source annotation. Its ContentToken value is "ID=" plus the session's
			// token when the session is an EnvironmentContext with a token, and empty otherwise.
			yield return new Galdezo.Rest.Annotations.RestStringAnnotation( "Source", $"https://localhost:1234/Connector/Connector-details?ID={connectorId}&ResourceID={Uri.EscapeDataString( data.ID )}&ContentToken={( request.Session is EnvironmentContext ? ( request.Session as EnvironmentContext ).ContentToken != null ? "ID=" + ( request.Session as EnvironmentContext ).ContentToken : "" : "" )}" );
		}

		public Stream GetStream( RestRequestContext request )
		{
			Fetch();
			// Each call wraps the cached bytes in a new stream, so each caller gets its own
			// position.
			return new MemoryStream( icon );
		}

		public bool IsInline( RestRequestContext request )
		{
			// The icon is inline unless the query asks for the attachment disposition in any
			// casing: "Attachment" gives false, while "inline" or no parameter gives true.
			string disposition = request.Query[ "Content-Disposition" ];
			if ( disposition != null )
				return !string.Equals( disposition, "attachment", StringComparison.OrdinalIgnoreCase );

			return true;
		}

		void IRestEntity.Set( RestRequestContext request, string segment, IRestEntity input )
		{
			throw new NotImplementedException();
		}

		IRestEntity IRestEntity.Patch( RestRequestContext request, RestEntry input )
		{
			throw new NotImplementedException();
		}

		void IRestEntity.Delete( RestRequestContext request )
		{
			throw new NotImplementedException();
		}
	}
}
