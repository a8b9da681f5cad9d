/*
 * Serves a user's profile photo as a PNG stream for REST. On first use the user's stored photo is
 * resized to 128 by 128 and cached per instance; if fetching or resizing fails, a default icon
 * encoded once per process is used instead. The resource is read-only, and its annotation exposes
 * the photo URL, carrying the session's content token when present.
 */
using System;
using System.Collections.Generic;

using System.Drawing.Imaging;
using System.IO;

using Galdezo.Rest;
using Galdezo.Rest.Annotations;

namespace Galdezo.Server.BLL
{
	[RestResource]
	public class UserPhoto : IRestEntity<String>, IRestStreamProvider
	{
		private readonly User user;
		private Byte[] photo;

		internal static readonly Byte[] defaultPhoto;

		public String ID => null;
		public String ContentType => "image/png";
		public String FileName => $"profile.png";
		/// <summary>
		/// Fixed at construction, not taken from the stored photo.
		/// </summary>
		public DateTime LastModified { get; }
		/// <summary>
		/// Reading Length triggers the fetch and resize.
		/// </summary>
		public Int64 Length => Fetch().Length;
		bool IRestStreamProvider.AllowCompression => true;
		bool IRestStreamProvider.PreventCaching => false;

		static UserPhoto()
		{
			using (var stream = new MemoryStream())
			{
				Icons.DefaultUserIcon.Save(stream, ImageFormat.Png);
				stream.Position = 0;
				defaultPhoto = stream.ToArray();
			}
		}

		private object photoLock = new object();

		public UserPhoto(User user)
		{
			this.user = user;
			LastModified = DateTime.UtcNow;
		}

		private Byte[] Fetch()
		{
			// Double-checked locking ensures only one thread fetches; any exception caches the
			// default photo for this instance's lifetime.
			if (photo == null) lock (photoLock)
				{
					if (photo == null)
					{
						try
						{
							using (var output = new MemoryStream())
							using (var input = new MemoryStream(user.FetchPhoto()))
							{
								Contents.ResizeImage(input, output, 128, 128);
								output.Position = 0;
								photo = output.ToArray();
							}
						}
						catch
						{
							photo = defaultPhoto;
						}
					}
				}
			return photo;
		}

		public Stream GetStream(RestRequestContext request)
		{
			// Each call returns a new stream over the same cached array.
			return new MemoryStream(Fetch());
		}

		public Boolean IsInline(RestRequestContext request)
		{
			var qInline = request.Query["inline"];
			// Inline unless the query value is "false", ignoring case; absent means inline.
			if (qInline != null) return !String.Equals(qInline, "false", StringComparison.OrdinalIgnoreCase);

			return true;
		}

		void IRestEntity.Set(RestRequestContext request, String segment, IRestEntity input) => throw new NotSupportedException();
		IRestEntity IRestEntity.Patch(RestRequestContext request, RestEntry input) => throw new NotSupportedException();
		void IRestEntity.Delete(RestRequestContext request) => throw new NotSupportedException();

		IEnumerable<IRestAnnotation> IRestEntity.GetAnnotations(RestRequestContext request)
		{
			// Builds api/user/{escaped ID}/photo, adding ?token= only when the session is an
			// EnvironmentContext with a non-null ContentToken.
			yield return new RestStringAnnotation("Photo.URL", "api/user/" + Uri.EscapeDataString(user.ID) + "/photo" + (!(request.Session is EnvironmentContext environment) || environment.ContentToken == null ? "" : "?token=" + environment.ContentToken));
		}
	}
}
