/*
 * Wraps a user's stored photo as a read-only REST resource that clients download as a stream.
 * Metadata, the stream and inline handling come straight from the UserPhoto, while Set, Patch and
 * Delete throw NotSupportedException. Its only annotation is a photo URL built from the owning
 * contact's ID and the session's content token.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Galdezo.Rest;
using Galdezo.Rest.Annotations;

using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	[RestResource]
	public class ContactPhoto : Galdezo.Rest.IRestEntity<string>, Galdezo.Rest.IRestStreamProvider
	{
		#region Fields

		/// <summary>
		/// Copied from the contact at construction and used only to build the annotation URL.
		/// </summary>
		private readonly string contactId;
		private readonly UserPhoto photo;

		#endregion // Fields

		#region Property

		public string ID
		{
			get
			{
				return photo.ID;
			}
		}

		public string ContentType
		{
			get
			{
				return photo.ContentType;
			}
		}

		public string FileName
		{
			get
			{
				return photo.FileName;
			}
		}

		public DateTime LastModified
		{
			get
			{
				return photo.LastModified;
			}
		}

		public long Length
		{
			get
			{
				return photo.Length;
			}
		}

		/// <summary>
		/// Responses may be compressed and may be cached by clients.
		/// </summary>
		bool IRestStreamProvider.AllowCompression
		{
			get
			{
				return true;
			}
		}

		bool IRestStreamProvider.PreventCaching
		{
			get
			{
				return false;
			}
		}

		#endregion // Property

		internal ContactPhoto(UserPhoto photo, Contact contact)
		{
			// The contact's ID is read here, so the contact must already have its user set.
			this.contactId = contact.ID;
			this.photo = photo;
		}

		public Stream GetStream(RestRequestContext request)
		{
			return photo.GetStream(request);
		}

		public bool IsInline(RestRequestContext request)
		{
			return photo.IsInline(request);
		}

		#region IRestEntity Implementation

		void IRestEntity.Set(RestRequestContext request, string segment, IRestEntity input)
		{
			// Set, Patch and Delete all reject, which keeps the photo read-only over REST.
			throw new NotSupportedException();
		}

		IRestEntity IRestEntity.Patch(RestRequestContext request, RestEntry input)
		{
			throw new NotSupportedException();
		}

		void IRestEntity.Delete(RestRequestContext request)
		{
			throw new NotSupportedException();
		}

		IEnumerable<IRestAnnotation> IRestEntity.GetAnnotations(RestRequestContext request)
		{
			// Null when the session is not an EnvironmentContext, which drops the session query
			// below.
			EnvironmentContext environment = request.Session as EnvironmentContext;

			// Example: contact ID "a b" with token T gives
			// "Identities/User/a%20b/Photo?session=T"; without a token the query part is left off.
			yield return new RestStringAnnotation("Photo.URL", "Identities/User/" + Uri.EscapeDataString(contactId) + "/Photo" + (environment?.ContentToken == null ? "" : "?session=" + environment.ContentToken));
		}

		#endregion // IRestEntity Implementation
	}
}
