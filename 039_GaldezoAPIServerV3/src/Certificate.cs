/*
 * Client-side certificate entity in which every RestProperty except Description has a protected
 * setter, so callers read those values from the server and edit only the description. Patch and
 * Delete go straight to this instance's path. AuditingEvents opens an auditing event view on that
 * same path.
 */
using Galdezo.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.API.Server.V3
{
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.Certificate")]
	public class Certificate : Entity<Guid>
	{
		[RestProperty]
		public bool HasPrivateKey { get; protected set; }

		[RestProperty]
		public string Name { get; protected set; }

		[RestProperty]
		public string Issuer { get; protected set; }

		[RestProperty]
		public string IssuerName { get; protected set; }

		[RestProperty]
		public DateTime NotBefore { get; protected set; }

		[RestProperty]
		public DateTime NotAfter { get; protected set; }

		[RestProperty]
		public int KeySize { get; protected set; }

		[RestProperty]
		public string SerialNumber { get; protected set; }

		[RestProperty]
		public string Subject { get; protected set; }

		[RestProperty]
		public string SubjectName { get; protected set; }

		[RestProperty]
		public string Thumbprint { get; protected set; }

		[RestProperty]
		public string Description { get; set; }

		public Events AuditingEvents { get { return new Events(client, path, EventKind.Auditing); } }

		public Certificate() { }

		/// <summary>
		/// This constructor is protected, so callers outside derived types use the parameterless
		/// constructor.
		/// </summary>
		protected Certificate(Guid id) : base(id) { }

		public Certificate Patch(HashSet<string> changes)
		{
			return Patch(this, changes);
		}

		public Certificate Patch(Certificate data, HashSet<string> changes)
		{
			// Unlike Category, the patch goes to the bare path with no "/patch" suffix.
			return client.Patch<Certificate>(path, data, changes.ToArray());
		}

		public void Delete()
		{
			client.Delete(path);
		}
	}
}
